/*
 * Builds the edit-company dialog entirely in code rather than XAML, and wires each control to the
 * DataContext by property-path bindings. The constructor hands itself to Populate, which assembles
 * the visual tree from the root outward: a modal overlay holding a card, then a currency-loading
 * modal and an error/retry modal layered above it. Small static helpers (Field, FieldLabel,
 * RequiredLabel, FormInput, FormComboBox) build the repeated label and input stacks, and they all
 * rely on BindPath, BindResource and SetLocalized for binding. A single NameScope collects the
 * controls that need lookup by name, and it is attached to the modal and completed only once the
 * tree is finished.
 */
using System;
using ZentaVia.Behaviors;
using ZentaVia.Controls;
using ZentaVia.Localization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZentaVia.Modals
{
    public partial class EditCompanyModal : UserControl
    {
        /// <summary>
        /// The provider passed here is a null-forgiven null, so every SetLocalized call below hands
        /// null to LocExtension.ProvideValue.
        /// </summary>
        public EditCompanyModal() => Populate(null!, this);

        /// <summary>
        /// Builds the whole tree and assigns it to modal.Content. Bindings have no explicit source,
        /// so they resolve against whatever DataContext the modal inherits once it is placed.
        /// </summary>
        private static void Populate(IServiceProvider serviceProvider, EditCompanyModal modal)
        {
            var sp = serviceProvider;
            // Collects the controls registered by name below: BodyScrollViewer, CountryInput and
            // OpeningBalanceBox. It is attached and completed at the end of this method.
            var nameScope = new NameScope();

            // A plain Panel overlays its children in the same space, with later children drawn on
            // top. That places the two currency modals added at the end above the main dialog.
            var root = new Panel();
            modal.Content = root;

            // Main dialog
            var overlay = new ModalOverlay();
            // The overlay's open state and its closing action both come from the DataContext. The
            // same CloseCommand is also used by the header close button and the Cancel button.
            BindPath(overlay, ModalOverlay.IsOpenProperty, "IsOpen");
            BindPath(overlay, ModalOverlay.ClosingCommandProperty, "CloseCommand");
            root.Children.Add(overlay);

            var card = new Border { Width = 620, MaxHeight = 750, ClipToBounds = true };
            card.Classes.Add("modal-card");
            overlay.ModalContent = card;

            // With rows Auto, * and Auto, the header and footer size to their content and the
            // scroll viewer gets the rest. When the form is taller than the card's MaxHeight of
            // 750, only the body scrolls.
            var cardGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            card.Child = cardGrid;

            var header = new ModalHeader();
            Grid.SetRow(header, 0);
            SetLocalized(header, ModalHeader.TitleProperty, "Edit Company", sp);
            SetLocalized(header, ModalHeader.SubtitleProperty, "Update your company information", sp);
            BindPath(header, ModalHeader.CloseCommandProperty, "CloseCommand");
            cardGrid.Children.Add(header);

            // Horizontal scrolling is disabled so the body is measured at the card's width, which
            // lets wrapping text and star columns fit within the 620-pixel width.
            var scrollViewer = new ScrollViewer
            {
                Name = "BodyScrollViewer",
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            Grid.SetRow(scrollViewer, 1);
            nameScope.Register("BodyScrollViewer", scrollViewer);
            cardGrid.Children.Add(scrollViewer);

            var body = new StackPanel { Spacing = 16, Margin = new Thickness(24, 16, 24, 16) };
            scrollViewer.Content = body;

            // Info banner
            var infoBanner = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10) };
            BindResource(infoBanner, Border.BackgroundProperty, "InfoLightBrush");
            // The banner is shown only while InfoMessage is a non-empty string. For null or "", it
            // collapses and takes no space in the stack.
            BindPath(infoBanner, Visual.IsVisibleProperty, "InfoMessage", converter: StringConverters.IsNotNullOrEmpty);
            var infoText = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
            BindPath(infoText, TextBlock.TextProperty, "InfoMessage");
            BindResource(infoText, TextBlock.ForegroundProperty, "InfoTextBrush");
            infoBanner.Child = infoText;
            body.Children.Add(infoBanner);

            // Company name and currency
            var nameCurrencyGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
            nameCurrencyGrid.Children.Add(Field(0, 0,
                RequiredLabel("Company Name", sp),
                FormInput("CompanyName", "Enter company name", 100, sp)));
            // Unlike the optional combo boxes further down, the currency selector is marked
            // required through RequiredLabel.
            nameCurrencyGrid.Children.Add(Field(0, 2,
                RequiredLabel("Default Currency", sp),
                FormComboBox("Currencies", "SelectedCurrency", "Select currency", sp)));
            body.Children.Add(nameCurrencyGrid);

            // Company details
            var detailsGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,16,*"),
                RowDefinitions = new RowDefinitions("Auto,16,Auto,16,Auto,16,Auto,16,Auto,16,Auto")
            };
            body.Children.Add(detailsGrid);

            detailsGrid.Children.Add(Field(0, 0,
                FieldLabel("Business Type", sp),
                FormComboBox("BusinessTypes", "SelectedBusinessType", "Select business type", sp)));
            detailsGrid.Children.Add(Field(0, 2,
                FieldLabel("Industry", sp),
                FormComboBox("Industries", "SelectedIndustry", "Select industry", sp)));

            var phoneInput = new PhoneInput();
            // Both the phone country and the number bind TwoWay, so edits in PhoneInput flow back
            // to SelectedPhoneCountry and PhoneNumber.
            BindPath(phoneInput, PhoneInput.SelectedCountryProperty, "SelectedPhoneCountry", BindingMode.TwoWay);
            BindPath(phoneInput, PhoneInput.PhoneNumberProperty, "PhoneNumber", BindingMode.TwoWay);
            var phoneError = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
            BindPath(phoneError, TextBlock.TextProperty, "PhoneError");
            BindResource(phoneError, TextBlock.ForegroundProperty, "ErrorBrush");
            // The phone error text is hidden while PhoneError is null or empty, following the same
            // pattern as the info banner.
            BindPath(phoneError, Visual.IsVisibleProperty, "PhoneError", converter: StringConverters.IsNotNullOrEmpty);
            // Field stacks its children in argument order, so the error line appears under the
            // phone input.
            detailsGrid.Children.Add(Field(2, 0, FieldLabel("Phone Number", sp), phoneInput, phoneError));

            detailsGrid.Children.Add(Field(2, 2,
                FieldLabel("Email", sp),
                FormInput("Email", "Enter email address", 200, sp)));

            var countryInput = new CountryInput { Name = "CountryInput" };
            nameScope.Register("CountryInput", countryInput);
            // The country selection writes back to Country TwoWay. The region label, the region
            // input and its converter below all read that same Country value.
            BindPath(countryInput, CountryInput.SelectedCountryNameProperty, "Country", BindingMode.TwoWay);
            detailsGrid.Children.Add(Field(4, 0, RequiredLabel("Country", sp), countryInput));

            var regionLabel = new TextBlock { FontSize = 13, FontWeight = FontWeight.Medium };
            // The region label's text is produced from the Country value by
            // RegionInput.LabelConverter rather than from a fixed localized key.
            BindPath(regionLabel, TextBlock.TextProperty, "Country", converter: RegionInput.LabelConverter);
            BindResource(regionLabel, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            var regionMark = RequiredMark();
            // The required asterisk for region is shown or hidden by IsRegionRequired, unlike the
            // always-visible mark that RequiredLabel adds.
            BindPath(regionMark, Visual.IsVisibleProperty, "IsRegionRequired");
            var regionLabelRow = new StackPanel { Orientation = Orientation.Horizontal };
            regionLabelRow.Children.Add(regionLabel);
            regionLabelRow.Children.Add(regionMark);
            var regionInput = new RegionInput();
            // Country flows one way into the region input, while the chosen Region is written back
            // TwoWay.
            BindPath(regionInput, RegionInput.CountryProperty, "Country");
            BindPath(regionInput, RegionInput.ValueProperty, "Region", BindingMode.TwoWay);
            detailsGrid.Children.Add(Field(4, 2, regionLabelRow, regionInput));

            detailsGrid.Children.Add(Field(6, 0,
                FieldLabel("City", sp),
                FormInput("City", "Enter city", 100, sp)));
            detailsGrid.Children.Add(Field(6, 2,
                FieldLabel("Address", sp),
                FormInput("Address", "Enter address", 200, sp)));

            // Logo
            var logoGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

            var logoFrame = new Border
            {
                Width = 80,
                Height = 80,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(logoFrame, 0);
            BindResource(logoFrame, Border.BackgroundProperty, "SurfaceAltBrush");
            BindResource(logoFrame, Border.BorderBrushProperty, "BorderBrush");

            // The placeholder icon and the image share one Panel, so they occupy the same 80x80
            // frame. Their visibility is bound to !HasLogo and HasLogo, so only one of them shows
            // at a time.
            var logoPanel = new Panel();
            var logoPlaceholder = new PathIcon
            {
                Data = Geometry.Parse("M21 19V5c0-1.1-.9-2-2-2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2zM8.5 13.5l2.5 3.01L14.5 12l4.5 6H5l3.5-4.5z"),
                Width = 32,
                Height = 32
            };
            BindResource(logoPlaceholder, TemplatedControl.ForegroundProperty, "TextTertiaryBrush");
            // The leading "!" in the path negates the boolean, so the placeholder is visible
            // exactly when HasLogo is false.
            BindPath(logoPlaceholder, Visual.IsVisibleProperty, "!HasLogo");
            logoPanel.Children.Add(logoPlaceholder);

            var logoImage = new Image { Stretch = Stretch.Uniform };
            BindPath(logoImage, Image.SourceProperty, "LogoSource");
            BindPath(logoImage, Visual.IsVisibleProperty, "HasLogo");
            logoPanel.Children.Add(logoImage);

            logoFrame.Child = logoPanel;
            logoGrid.Children.Add(logoFrame);

            var logoActions = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
            Grid.SetColumn(logoActions, 1);

            var uploadButton = new Button();
            uploadButton.Classes.Add("secondary-button");
            BindPath(uploadButton, Button.CommandProperty, "UploadLogoCommand");
            var uploadContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            uploadContent.Children.Add(new PathIcon
            {
                Data = Geometry.Parse("M9 16h6v-6h4l-7-7-7 7h4v6zm-4 2h14v2H5v-2z"),
                Width = 16,
                Height = 16
            });
            var uploadText = new TextBlock();
            SetLocalized(uploadText, TextBlock.TextProperty, "Upload Logo", sp);
            uploadContent.Children.Add(uploadText);
            uploadButton.Content = uploadContent;
            logoActions.Children.Add(uploadButton);

            var removeButton = new Button();
            removeButton.Classes.Add("text-button");
            BindPath(removeButton, Button.CommandProperty, "RemoveLogoCommand");
            // The Remove action is offered only while a logo is present.
            BindPath(removeButton, Visual.IsVisibleProperty, "HasLogo");
            var removeText = new TextBlock();
            SetLocalized(removeText, TextBlock.TextProperty, "Remove", sp);
            BindResource(removeText, TextBlock.ForegroundProperty, "DangerBrush");
            removeButton.Content = removeText;
            logoActions.Children.Add(removeButton);

            var logoHint = new TextBlock { FontSize = 12 };
            SetLocalized(logoHint, TextBlock.TextProperty, "PNG, JPG up to 5MB", sp);
            BindResource(logoHint, TextBlock.ForegroundProperty, "TextTertiaryBrush");
            logoActions.Children.Add(logoHint);

            logoGrid.Children.Add(logoActions);

            var logoField = Field(8, 0, FieldLabel("Company Logo", sp), logoGrid);
            // The logo field spans all three columns of detailsGrid, so it uses the full width
            // instead of one half.
            Grid.SetColumnSpan(logoField, 3);
            detailsGrid.Children.Add(logoField);

            // Opening bank balance
            var balanceSummary = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
            // The summary row and the editor below are bound to IsEditingOpeningBalance with
            // opposite polarity. In read mode only the summary shows, and in edit mode only the
            // editor shows.
            BindPath(balanceSummary, Visual.IsVisibleProperty, "!IsEditingOpeningBalance");

            var balanceTitle = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(balanceTitle, 0);
            SetLocalized(balanceTitle, TextBlock.TextProperty, "Opening bank balance", sp);
            BindResource(balanceTitle, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            balanceSummary.Children.Add(balanceTitle);

            // CharacterEllipsis trims a long OpeningBalanceDisplay rather than letting it push the
            // edit button out of the Auto column.
            var balanceDisplay = new TextBlock
            {
                FontSize = 13,
                Margin = new Thickness(12, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(balanceDisplay, 1);
            BindPath(balanceDisplay, TextBlock.TextProperty, "OpeningBalanceDisplay");
            BindResource(balanceDisplay, TextBlock.ForegroundProperty, "TextPrimaryBrush");
            balanceSummary.Children.Add(balanceDisplay);

            var editBalanceButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
            Grid.SetColumn(editBalanceButton, 2);
            editBalanceButton.Classes.Add("text-button");
            BindPath(editBalanceButton, Button.CommandProperty, "EditOpeningBalanceCommand");
            var editBalanceText = new TextBlock();
            // The edit button's caption comes from EditOpeningBalanceText in the DataContext, not
            // from a localized key.
            BindPath(editBalanceText, TextBlock.TextProperty, "EditOpeningBalanceText");
            BindResource(editBalanceText, TextBlock.ForegroundProperty, "PrimaryBrush");
            editBalanceButton.Content = editBalanceText;
            balanceSummary.Children.Add(editBalanceButton);

            var balanceEditor = new StackPanel { Spacing = 6 };
            BindPath(balanceEditor, Visual.IsVisibleProperty, "IsEditingOpeningBalance");

            var balanceEditorGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
            var balanceLabel = new TextBlock { FontSize = 13, FontWeight = FontWeight.Medium };
            BindPath(balanceLabel, TextBlock.TextProperty, "OpeningBalanceLabel");
            BindResource(balanceLabel, TextBlock.ForegroundProperty, "TextSecondaryBrush");

            // The box is limited to 16 characters and registered by name, so it can be found
            // through the name scope.
            var openingBalanceBox = new TextBox { Name = "OpeningBalanceBox", MaxLength = 16 };
            openingBalanceBox.Classes.Add("form-input");
            nameScope.Register("OpeningBalanceBox", openingBalanceBox);
            BindPath(openingBalanceBox, TextBox.TextProperty, "OpeningBalanceText", BindingMode.TwoWay);
            BindPath(openingBalanceBox, TextBox.PlaceholderTextProperty, "OpeningBalancePlaceholder");
            // Attached NumericInputBehavior settings restrict this box to decimal input and allow
            // a minus sign.
            NumericInputBehavior.SetIsDecimalOnly(openingBalanceBox, true);
            NumericInputBehavior.SetAllowNegative(openingBalanceBox, true);

            balanceEditorGrid.Children.Add(Field(0, 0, balanceLabel, openingBalanceBox));
            balanceEditor.Children.Add(balanceEditorGrid);

            var balanceHint = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            BindPath(balanceHint, TextBlock.TextProperty, "OpeningBalanceHint");
            BindResource(balanceHint, TextBlock.ForegroundProperty, "TextTertiaryBrush");
            balanceEditor.Children.Add(balanceHint);

            var balanceError = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            BindPath(balanceError, TextBlock.TextProperty, "OpeningBalanceError");
            BindResource(balanceError, TextBlock.ForegroundProperty, "ErrorBrush");
            BindPath(balanceError, Visual.IsVisibleProperty, "OpeningBalanceError", converter: StringConverters.IsNotNullOrEmpty);
            balanceEditor.Children.Add(balanceError);

            // Summary and editor share one Field at row 10, stacked in that order. Since only one
            // is visible at a time, the other takes no space.
            var balanceField = Field(10, 0, balanceSummary, balanceEditor);
            Grid.SetColumnSpan(balanceField, 3);
            detailsGrid.Children.Add(balanceField);

            // Footer
            var footer = new Border();
            footer.Classes.Add("modal-footer");
            Grid.SetRow(footer, 2);
            cardGrid.Children.Add(footer);

            // The leading star column is left empty and pushes Cancel and Save to the right edge.
            var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            footer.Child = footerGrid;

            var cancelButton = new Button { Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(cancelButton, 1);
            cancelButton.Classes.Add("secondary-button");
            BindPath(cancelButton, Button.CommandProperty, "CloseCommand");
            var cancelText = new TextBlock();
            SetLocalized(cancelText, TextBlock.TextProperty, "Cancel", sp);
            cancelButton.Content = cancelText;
            footerGrid.Children.Add(cancelButton);

            var saveButton = new Button();
            Grid.SetColumn(saveButton, 2);
            saveButton.Classes.Add("primary-button");
            BindPath(saveButton, Button.CommandProperty, "SaveCommand");
            // Save's enabled state is bound separately to CanSave, in addition to binding its
            // command to SaveCommand.
            BindPath(saveButton, InputElement.IsEnabledProperty, "CanSave");
            var saveText = new TextBlock();
            SetLocalized(saveText, TextBlock.TextProperty, "Save Changes", sp);
            saveButton.Content = saveText;
            footerGrid.Children.Add(saveButton);

            // Currency change progress and errors
            root.Children.Add(new CurrencyLoadingModal());

            // This modal has two states switched by IsRetryingCurrency: the bound message with its
            // title, or the busy title and message while a retry is running. Dismiss and retry
            // each map to their own command.
            var errorModal = new ErrorRetryModal();
            BindPath(errorModal, ErrorRetryModal.IsOpenProperty, "ShowCurrencyError");
            SetLocalized(errorModal, ErrorRetryModal.TitleProperty, "Unable to Change Currency", sp);
            BindPath(errorModal, ErrorRetryModal.MessageProperty, "CurrencyErrorMessage");
            BindPath(errorModal, ErrorRetryModal.IsBusyProperty, "IsRetryingCurrency");
            SetLocalized(errorModal, ErrorRetryModal.BusyTitleProperty, "Fetching Exchange Rates...", sp);
            SetLocalized(errorModal, ErrorRetryModal.BusyMessageProperty, "Please wait while we connect to the exchange rate service.", sp);
            BindPath(errorModal, ErrorRetryModal.DismissCommandProperty, "DismissCurrencyErrorCommand");
            BindPath(errorModal, ErrorRetryModal.RetryCommandProperty, "RetryCurrencyCommand");
            errorModal.AllowLightDismiss = false;
            root.Children.Add(errorModal);

            // The scope is attached to the modal and then completed only after all three
            // registrations above. This keeps the names available for lookup from the modal.
            NameScope.SetNameScope(modal, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Returns a StackPanel with 6-pixel spacing, already positioned at the given grid row and
        /// column, containing the children in the order passed. Callers add it to a Grid for the
        /// position to take effect.
        /// </summary>
        private static StackPanel Field(int row, int column, params Control[] children)
        {
            var field = new StackPanel { Spacing = 6 };
            Grid.SetRow(field, row);
            Grid.SetColumn(field, column);
            field.Children.AddRange(children);
            return field;
        }

        /// <summary>
        /// Creates a secondary-coloured label whose text is localized from the given key.
        /// </summary>
        private static TextBlock FieldLabel(string key, IServiceProvider serviceProvider)
        {
            var label = new TextBlock { FontSize = 13, FontWeight = FontWeight.Medium };
            SetLocalized(label, TextBlock.TextProperty, key, serviceProvider);
            BindResource(label, TextBlock.ForegroundProperty, "TextSecondaryBrush");
            return label;
        }

        /// <summary>
        /// Creates a single " *" text in the error brush. It is used both inside RequiredLabel and
        /// as the separately toggled region mark.
        /// </summary>
        private static TextBlock RequiredMark()
        {
            var mark = new TextBlock { FontSize = 13, FontWeight = FontWeight.Medium, Text = " *" };
            BindResource(mark, TextBlock.ForegroundProperty, "ErrorBrush");
            return mark;
        }

        /// <summary>
        /// Places a localized label and an asterisk side by side to mark a field as required.
        /// </summary>
        private static StackPanel RequiredLabel(string key, IServiceProvider serviceProvider)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(FieldLabel(key, serviceProvider));
            row.Children.Add(RequiredMark());
            return row;
        }

        /// <summary>
        /// Builds a styled text box bound TwoWay to textPath, capped at maxLength characters, with
        /// a localized placeholder.
        /// </summary>
        private static TextBox FormInput(string textPath, string placeholderKey, int maxLength, IServiceProvider serviceProvider)
        {
            var input = new TextBox { MaxLength = maxLength };
            input.Classes.Add("form-input");
            BindPath(input, TextBox.TextProperty, textPath, BindingMode.TwoWay);
            SetLocalized(input, TextBox.PlaceholderTextProperty, placeholderKey, serviceProvider);
            return input;
        }

        /// <summary>
        /// Builds a stretched combo box that takes its items from itemsPath and its selection from
        /// selectedPath. The selection binding uses the default mode, so its direction is whatever
        /// SelectedItemProperty declares.
        /// </summary>
        private static ComboBox FormComboBox(string itemsPath, string selectedPath, string placeholderKey, IServiceProvider serviceProvider)
        {
            var comboBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            comboBox.Classes.Add("form-combobox");
            BindPath(comboBox, ItemsControl.ItemsSourceProperty, itemsPath);
            BindPath(comboBox, SelectingItemsControl.SelectedItemProperty, selectedPath);
            SetLocalized(comboBox, ComboBox.PlaceholderTextProperty, placeholderKey, serviceProvider);
            return comboBox;
        }

        private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path,
            BindingMode mode = BindingMode.Default, IValueConverter? converter = null)
        {
            // The binding has no source, so the path resolves against the target's DataContext.
            // With BindingMode.Default, each property uses its own declared direction.
            target.Bind(property, new Binding(path) { Mode = mode, Converter = converter });
        }

        private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        {
            // GetResourceObservable follows the resource key through the element's resource
            // lookup. The property therefore updates if the resource value changes after the
            // control is placed in the tree.
            target.Bind(property, target.GetResourceObservable(key));
        }

        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            // LocExtension can yield either a binding or a plain value. Bindings are attached so
            // the text can update later, while any other value is set once.
            var value = new LocExtension(key).ProvideValue(serviceProvider);
            if (value is BindingBase binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
