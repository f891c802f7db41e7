/*
 * Builds in code one editable row of the pattern-to-category rule list for the settings modal.
 * Fields in the row bind to the row's inherited DataContext. The category options and the create
 * and remove commands come instead from the DataContext of the nearest ItemsControl ancestor. A
 * second grid row holds error messages under the pattern and category fields. Placeholder texts
 * are resolved through LocExtension, either as live bindings or as fixed values.
 */
using ZentaVia.Controls;
using ZentaVia.Localization;
using ZentaVia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZentaVia.Modals;

/// <summary>
/// Settings modal for customizing application appearance and preferences.
/// </summary>
public partial class SettingsModal : UserControl
{
    /// <summary>
    /// Path geometry data that Geometry.Parse turns into the remove button's icon shape.
    /// </summary>
    private const string DeleteIconData =
        "M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z";

    /// <summary>
    /// Builds one row of the pattern-to-category rule list: the pattern box, the category
    /// dropdown, the remove button and the validation messages below both fields.
    /// </summary>
    private static Control BuildCategoryRuleRow(object? rule, INameScope scope)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(8, 8, 8, 8),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 4)
        };
        // Binding to the resource observable rather than setting a brush once lets the background
        // follow changes to the SurfaceAltBrush resource.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SurfaceAltBrush"));

        // The inputs sit in stars 1.6:1 with fixed 12 and 8 pixel gaps and a 40 pixel button
        // column. For example, 260 pixels of star space gives 160 to the pattern box and 100 to
        // the dropdown. Row 0 holds the inputs and row 1 the validation messages.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.6*,12,*,8,40"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        border.Child = grid;

        // Pattern text box
        var patternBox = new TextBox { Name = "PatternBox" };
        grid.Children.Add(patternBox);
        // Registering under the same name as the control lets code holding this scope look the
        // pattern box up by name.
        scope.Register("PatternBox", patternBox);
        Grid.SetRow(patternBox, 0);
        Grid.SetColumn(patternBox, 0);
        // Relative paths like Pattern resolve against the row's inherited DataContext, and TwoWay
        // writes edits back to it.
        patternBox.Bind(TextBox.TextProperty, new Binding("Pattern") { Mode = BindingMode.TwoWay });
        SetLocalized(patternBox, TextBox.PlaceholderTextProperty, "e.g. AMAZON, UBER, NETFLIX");
        patternBox.Classes.Add("form-input");
        patternBox.VerticalAlignment = VerticalAlignment.Center;

        // Category dropdown
        var categoryDropdown = new SearchableDropdown();
        grid.Children.Add(categoryDropdown);
        Grid.SetRow(categoryDropdown, 0);
        Grid.SetColumn(categoryDropdown, 2);
        // The option list lives on the ancestor view model, so every row shares one source instead
        // of each rule carrying its own.
        categoryDropdown.Bind(SearchableDropdown.ItemsSourceProperty, AncestorViewModelBinding("CategoryOptions"));
        categoryDropdown.Bind(SearchableDropdown.SelectedItemProperty, new Binding("SelectedCategory") { Mode = BindingMode.TwoWay });
        categoryDropdown.Bind(SearchableDropdown.SearchTextProperty, new Binding("CategorySearchText") { Mode = BindingMode.TwoWay });
        categoryDropdown.DisplayMemberPath = "Name";
        SetLocalized(categoryDropdown, SearchableDropdown.PlaceholderProperty, "Select category...");
        categoryDropdown.ShowAddNew = true;
        SetLocalized(categoryDropdown, SearchableDropdown.AddNewTextProperty, "Create one");
        categoryDropdown.Bind(SearchableDropdown.AddNewCommandProperty, AncestorViewModelBinding("CreateCategoryCommand"));
        // An empty Binding passes the row's whole DataContext, so the create command receives the
        // rule it was invoked from.
        categoryDropdown.Bind(SearchableDropdown.AddNewCommandParameterProperty, new Binding());
        categoryDropdown.Classes.Add("compact");
        categoryDropdown.VerticalAlignment = VerticalAlignment.Center;

        // Remove button
        var removeButton = new Button();
        grid.Children.Add(removeButton);
        Grid.SetRow(removeButton, 0);
        Grid.SetColumn(removeButton, 4);
        removeButton.Classes.Add("icon-button");
        removeButton.Bind(Button.CommandProperty, AncestorViewModelBinding("RemoveCategoryRuleCommand"));
        // As with the dropdown, the remove command gets the row's own DataContext as its
        // parameter.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        removeButton.VerticalAlignment = VerticalAlignment.Top;
        // Tracking the pattern box's rendered height keeps the button as tall as the input beside
        // it. Top alignment stops it from centering against a taller cell.
        removeButton.Bind(Layoutable.HeightProperty, new Binding("Bounds.Height") { Source = patternBox });

        var removeIcon = new PathIcon
        {
            Data = Geometry.Parse(DeleteIconData),
            Width = 16,
            Height = 16
        };
        removeIcon.Bind(TemplatedControl.ForegroundProperty, removeIcon.GetResourceObservable("ErrorBrush"));
        removeButton.Content = removeIcon;

        // Validation messages
        grid.Children.Add(CreateErrorText("PatternError", "HasPatternError", 0));
        grid.Children.Add(CreateErrorText("CategoryError", "HasCategoryError", 2));

        return border;
    }

    /// <summary>
    /// Text and visibility come from two separate paths on the row's DataContext, so a message
    /// shows only while its flag is true.
    /// </summary>
    private static TextBlock CreateErrorText(string textPath, string visibilityPath, int column)
    {
        var errorText = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(2, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(errorText, 1);
        Grid.SetColumn(errorText, column);
        errorText.Bind(TextBlock.TextProperty, new Binding(textPath));
        errorText.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        errorText.Bind(TextBlock.ForegroundProperty, errorText.GetResourceObservable("ErrorBrush"));
        return errorText;
    }

    /// <summary>
    /// The path is prefixed with DataContext, so CategoryOptions becomes
    /// DataContext.CategoryOptions read from the closest ItemsControl above the row.
    /// </summary>
    private static Binding AncestorViewModelBinding(string path)
    {
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension may yield a binding, which is attached so the text can update. Any other
        // result is set once as a plain value.
        var value = new LocExtension(key).ProvideValue(NullServiceProvider.Instance);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Returns null for every service type, so ProvideValue runs without any target or context
    /// information.
    /// </summary>
    private sealed class NullServiceProvider : IServiceProvider
    {
        public static readonly NullServiceProvider Instance = new();

        public object? GetService(Type serviceType) => null;
    }
}
