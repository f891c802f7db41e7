/*
 * Builds, entirely in code, the visual tree for one row of the invoices table: a bordered
 * horizontal strip of table cells for number, customer, issue date, due date, total, status and
 * action buttons. Per-item values bind to the row's own data context, while column widths, column
 * visibility, commands and the modify permission bind through ViewModelBinding to the data context
 * of the nearest ancestor ItemsControl. BindColumn, CreateActionButton and SetLocalized keep this
 * wiring the same for every cell and button. Theme brushes come from dynamic resources resolved
 * through the passed service provider.
 */
namespace ZentaVia.Views
{
	using System;
	using Avalonia;
	using Avalonia.Automation;
	using Avalonia.Controls;
	using Avalonia.Data;
	using Avalonia.Data.Converters;
	using Avalonia.Input;
	using Avalonia.Layout;
	using Avalonia.Markup.Xaml.MarkupExtensions;
	using Avalonia.Media;
	using global::ZentaVia.Controls.DravonexTable;
	using global::ZentaVia.Converters;
	using global::ZentaVia.Localization;

	/// <summary>
	/// View for Invoices.
	/// </summary>
	public partial class InvoicesPage : UserControl
	{
		/// <summary>
		/// Builds one row of the invoices table.
		/// </summary>
		/// <param name="serviceProvider">The service provider.</param>
		/// <returns>The row.</returns>
		private static object BuildInvoiceRow(IServiceProvider serviceProvider)
		{
			// Only a left padding and a one-pixel bottom border are set, so stacked rows are
			// divided by that single bottom line.
			var row = new Border
			{
				Padding = new Thickness(24, 0, 0, 0),
				BorderThickness = new Thickness(0, 0, 0, 1),
				MinHeight = 56,
			};
			// A dynamic resource rather than a fixed brush, so the border colour follows later
			// resource changes such as a theme switch.
			row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush").ProvideValue(serviceProvider));
			// Adds or removes the "highlighted-row" style class as the item's IsHighlighted value
			// changes.
			row.BindClass("highlighted-row", new Binding("IsHighlighted"), null);

			var cells = new StackPanel
			{
				Orientation = Orientation.Horizontal,
			};
			row.Child = cells;

			// Invoice number
			var idCell = new DravonexTableCell
			{
				FontWeight = FontWeight.Medium,
			};
			idCell.Bind(DravonexTableCell.TextProperty, new Binding("Id"));
			// Width and visibility come from the page view model, not the item, so every row's
			// cells in a column share one width and one on/off switch.
			BindColumn(idCell, "Id", "ShowIdColumn");
			cells.Children.Add(idCell);

			// Customer with logo or initials
			var initials = new TextBlock
			{
				FontSize = 12,
				FontWeight = FontWeight.SemiBold,
				Foreground = Brushes.White,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
			};
			initials.Bind(TextBlock.TextProperty, new Binding("CustomerInitials"));
			// The "!" negates HasLogo, so the initials and the logo are never visible together.
			initials.Bind(Visual.IsVisibleProperty, new Binding("!HasLogo"));

			var logo = new Image
			{
				Stretch = Stretch.UniformToFill,
			};
			logo.Bind(Image.SourceProperty, new Binding("CustomerLogo"));
			logo.Bind(Visual.IsVisibleProperty, new Binding("HasLogo"));

			// A 32 by 32 box with corner radius 16 is a circle, and ClipToBounds crops the
			// UniformToFill image to that circle. In the panel the logo is added after the
			// initials and is drawn over them.
			var avatar = new Border
			{
				Width = 32,
				Height = 32,
				CornerRadius = new CornerRadius(16),
				Margin = new Thickness(0, 0, 10, 0),
				ClipToBounds = true,
				Child = new Panel
				{
					Children =
					{
						initials,
						logo,
					},
				},
			};
			avatar.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PrimaryBrush").ProvideValue(serviceProvider));
			Grid.SetColumn(avatar, 0);

			var customerName = new TextBlock
			{
				FontSize = 14,
				VerticalAlignment = VerticalAlignment.Center,
				TextTrimming = TextTrimming.CharacterEllipsis,
			};
			customerName.Bind(TextBlock.TextProperty, new Binding("CustomerDisplayName"));
			customerName.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush").ProvideValue(serviceProvider));
			Grid.SetColumn(customerName, 1);

			// The grid's "Auto,*" columns give the avatar its own width plus its 10 pixel right
			// margin, and let the name take the rest, trimmed with an ellipsis when too long.
			var customerCell = new DravonexTableCell
			{
				CellContent = new Grid
				{
					ColumnDefinitions = new ColumnDefinitions("Auto,*"),
					VerticalAlignment = VerticalAlignment.Center,
					Children =
					{
						avatar,
						customerName,
					},
				},
			};
			BindColumn(customerCell, "Customer", "ShowCustomerColumn");
			cells.Children.Add(customerCell);

			// Issue date
			var dateCell = new DravonexTableCell();
			dateCell.Bind(DravonexTableCell.TextProperty, new Binding("IssueDate"));
			BindColumn(dateCell, "Date", "ShowDateColumn");
			cells.Children.Add(dateCell);

			// Due date
			var dueDateCell = new DravonexTableCell();
			dueDateCell.Bind(DravonexTableCell.TextProperty, new Binding("DueDate"));
			BindColumn(dueDateCell, "DueDate", "ShowDueDateColumn");
			cells.Children.Add(dueDateCell);

			// Total
			var totalCell = new DravonexTableCell
			{
				FontWeight = FontWeight.Medium,
			};
			totalCell.Bind(DravonexTableCell.TextProperty, new Binding("Total"));
			BindColumn(totalCell, "Total", "ShowTotalColumn");
			cells.Children.Add(totalCell);

			// Status badge
			var statusText = new TextBlock
			{
				FontSize = 12,
				FontWeight = FontWeight.Medium,
			};
			// Three bindings read the same Status value: the text passes through the
			// TranslateConverter resource, and the text colour and badge background each go
			// through their own StatusConverters entry.
			statusText.Bind(TextBlock.TextProperty, new Binding("Status")
			{
				Converter = (IValueConverter?)new StaticResourceExtension("TranslateConverter").ProvideValue(serviceProvider),
			});
			statusText.Bind(TextBlock.ForegroundProperty, new Binding("Status")
			{
				Converter = StatusConverters.InvoiceStatusForeground,
			});

			var statusBadge = new Border
			{
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Left,
				Padding = new Thickness(8, 4, 8, 4),
				CornerRadius = new CornerRadius(4),
				Child = statusText,
			};
			statusBadge.Bind(Border.BackgroundProperty, new Binding("Status")
			{
				Converter = StatusConverters.InvoiceStatusBackground,
			});

			var statusCell = new DravonexTableCell
			{
				CellContent = statusBadge,
			};
			BindColumn(statusCell, "Status", "ShowStatusColumn");
			cells.Children.Add(statusCell);

			// Actions
			var actions = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
				Spacing = 4,
			};

			// Each action button runs a view-model command with the row item as its parameter.
			// View, Duplicate, View History and Delete have no visibility binding and show on
			// every row.
			actions.Children.Add(CreateActionButton(
				"View Invoice",
				"ViewInvoiceCommand",
				"M12 4.5C7 4.5 2.73 7.61 1 12c1.73 4.39 6 7.5 11 7.5s9.27-3.11 11-7.5c-1.73-4.39-6-7.5-11-7.5zM12 17c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5zm0-8c-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3-1.34-3-3-3z",
				serviceProvider));

			var continueButton = CreateActionButton(
				"Continue",
				"ContinueInvoiceCommand",
				"M8 5v14l11-7z",
				serviceProvider);
			// Shown only while the item's CanContinue is true.
			continueButton.Bind(Visual.IsVisibleProperty, new Binding("CanContinue"));
			actions.Children.Add(continueButton);

			actions.Children.Add(CreateActionButton(
				"Duplicate",
				"DuplicateInvoiceCommand",
				"M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z",
				serviceProvider));

			var recordPaymentButton = CreateActionButton(
				"Record Payment",
				"RecordPaymentCommand",
				"M20 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6c0-1.11-.89-2-2-2zm0 14H4v-6h16v6zm0-10H4V6h16v2z",
				serviceProvider);
			recordPaymentButton.Bind(Visual.IsVisibleProperty, new Binding("CanRecordPayment"));
			// Visibility comes from the item, but enablement from the page view model, so a row
			// can show the button yet have it disabled.
			recordPaymentButton.Bind(InputElement.IsEnabledProperty, ViewModelBinding("CanModifyInvoices"));
			actions.Children.Add(recordPaymentButton);

			var resendButton = CreateActionButton(
				"Resend Invoice",
				"ResendInvoiceCommand",
				"M2.01 21L23 12 2.01 3 2 10l15 2-15 2z",
				serviceProvider);
			// Uses the same CanRecordPayment flag as the payment button, so these two buttons
			// appear and disappear together.
			resendButton.Bind(Visual.IsVisibleProperty, new Binding("CanRecordPayment"));
			resendButton.Bind(InputElement.IsEnabledProperty, ViewModelBinding("CanModifyInvoices"));
			actions.Children.Add(resendButton);

			actions.Children.Add(CreateActionButton(
				"View History",
				"ViewHistoryCommand",
				"M13 3c-4.97 0-9 4.03-9 9H1l3.89 3.89.07.14L9 12H6c0-3.87 3.13-7 7-7s7 3.13 7 7-3.13 7-7 7c-1.93 0-3.68-.79-4.94-2.06l-1.42 1.42C8.27 19.99 10.51 21 13 21c4.97 0 9-4.03 9-9s-4.03-9-9-9zm-1 5v5l4.28 2.54.72-1.21-3.5-2.08V8H12z",
				serviceProvider));

			var refundButton = CreateActionButton(
				"Refund",
				"RefundInvoiceCommand",
				"M12.5 8c-2.65 0-5.05.99-6.9 2.6L2 7v9h9l-3.62-3.62c1.39-1.16 3.16-1.88 5.12-1.88 3.54 0 6.55 2.31 7.6 5.5l2.37-.78C21.08 11.03 17.15 8 12.5 8z",
				serviceProvider);
			refundButton.Bind(Visual.IsVisibleProperty, new Binding("CanRefund"));
			actions.Children.Add(refundButton);

			actions.Children.Add(CreateActionButton(
				"Delete",
				"DeleteInvoiceCommand",
				"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z",
				serviceProvider));

			// The separator is turned off on this cell.
			var actionsCell = new DravonexTableCell
			{
				ShowSeparator = false,
				CellContent = actions,
			};
			// A null visibility name leaves the actions column without a visibility binding, so
			// only its width follows the view model.
			BindColumn(actionsCell, "Actions", null);
			cells.Children.Add(actionsCell);

			return row;
		}

		/// <summary>
		/// Binds a cell's width and, when given, its visibility to the page's view model.
		/// </summary>
		private static void BindColumn(DravonexTableCell cell, string widthName, string? visibilityName)
		{
			// For example, widthName "Total" yields the path "DataContext.ColumnWidths.Total" on
			// the ancestor ItemsControl.
			cell.Bind(DravonexTableCell.ColumnWidthProperty, ViewModelBinding("ColumnWidths." + widthName));
			if (visibilityName != null)
			{
				cell.Bind(DravonexTableCell.IsColumnVisibleProperty, ViewModelBinding(visibilityName));
			}
		}

		/// <summary>
		/// Creates a binding to the data context of the enclosing items control.
		/// </summary>
		private static Binding ViewModelBinding(string path)
		{
			// The row's own data context is the invoice item, so page-level values are reached
			// through the ItemsControl's DataContext. Until the row sits under an ItemsControl in
			// the visual tree the ancestor lookup finds nothing and the target gets no value from
			// it.
			return new Binding("DataContext." + path)
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
				{
					AncestorType = typeof(ItemsControl),
				},
			};
		}

		/// <summary>
		/// Creates an icon button bound to a command of the page's view model, passing the row item.
		/// </summary>
		private static Button CreateActionButton(string label, string commandName, string iconData, IServiceProvider serviceProvider)
		{
			var button = new Button
			{
				Content = new PathIcon
				{
					Data = Geometry.Parse(iconData),
					Width = 16,
					Height = 16,
				},
			};
			button.Classes.Add("icon-button");
			// The same label key supplies both the tooltip and the accessible name, so screen
			// readers announce the text shown on hover.
			SetLocalized(button, ToolTip.TipProperty, label, serviceProvider);
			SetLocalized(button, AutomationProperties.NameProperty, label, serviceProvider);
			// The command name is resolved on the page view model, not on the item.
			button.Bind(Button.CommandProperty, ViewModelBinding(commandName));
			// A binding with no path binds to the current data context itself, so the command
			// receives the row's invoice item.
			button.Bind(Button.CommandParameterProperty, new Binding());
			return button;
		}

		/// <summary>
		/// Sets a property to a localized text, binding it when the text can change.
		/// </summary>
		private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
		{
			// The localization extension may return either a binding or a plain value, and the two
			// need different calls.
			var value = new LocExtension(key).ProvideValue(serviceProvider);
			// A binding keeps the text in step when it changes, for example after a language
			// change, while a plain value is set once and never updates.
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
