using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ZentaVia.Controls
{
    /// <summary>
    /// Reusable modal overlay control with backdrop.
    /// Click backdrop to close.
    /// </summary>
    [PseudoClasses(":open")]
    public class ModalOverlay : ContentControl
    {
        /// <summary>
        /// Whether the modal is open/visible.
        /// </summary>
        public static readonly StyledProperty<bool> IsOpenProperty =
            AvaloniaProperty.Register<ModalOverlay, bool>(nameof(IsOpen));

        /// <summary>
        /// The content to display inside the modal panel.
        /// </summary>
        public static readonly StyledProperty<object?> ModalContentProperty =
            AvaloniaProperty.Register<ModalOverlay, object?>(nameof(ModalContent));

        /// <summary>
        /// Command to execute when the overlay should close (backdrop click).
        /// </summary>
        public static readonly StyledProperty<System.Windows.Input.ICommand?> ClosingCommandProperty =
            AvaloniaProperty.Register<ModalOverlay, System.Windows.Input.ICommand?>(nameof(ClosingCommand));

        /// <summary>
        /// Gets or sets whether the modal is open.
        /// </summary>
        public bool IsOpen
        {
            get => GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        /// <summary>
        /// Gets or sets the modal panel content.
        /// </summary>
        public object? ModalContent
        {
            get => GetValue(ModalContentProperty);
            set => SetValue(ModalContentProperty, value);
        }

        /// <summary>
        /// Gets or sets the command to invoke when backdrop is clicked.
        /// </summary>
        public System.Windows.Input.ICommand? ClosingCommand
        {
            get => GetValue(ClosingCommandProperty);
            set => SetValue(ClosingCommandProperty, value);
        }

        /// <summary>
        /// Whether a click on the backdrop runs <see cref="ClosingCommand"/>.
        /// </summary>
        public static readonly StyledProperty<bool> CloseOnBackdropClickProperty =
            AvaloniaProperty.Register<ModalOverlay, bool>(nameof(CloseOnBackdropClick), true);

        /// <summary>
        /// Whether Escape runs <see cref="ClosingCommand"/>.
        /// </summary>
        public static readonly StyledProperty<bool> CloseOnEscapeProperty =
            AvaloniaProperty.Register<ModalOverlay, bool>(nameof(CloseOnEscape), true);

        /// <summary>
        /// The width the modal panel may take inside the overlay.
        /// </summary>
        public static readonly DirectProperty<ModalOverlay, double> AvailableWidthProperty =
            AvaloniaProperty.RegisterDirect<ModalOverlay, double>(nameof(AvailableWidth), o => o.AvailableWidth);

        private double _availableWidth = double.PositiveInfinity;
        private TopLevel? _topLevel;

        public bool CloseOnBackdropClick
        {
            get => GetValue(CloseOnBackdropClickProperty);
            set => SetValue(CloseOnBackdropClickProperty, value);
        }

        public bool CloseOnEscape
        {
            get => GetValue(CloseOnEscapeProperty);
            set => SetValue(CloseOnEscapeProperty, value);
        }

        public double AvailableWidth
        {
            get => _availableWidth;
            private set => SetAndRaise(AvailableWidthProperty, ref _availableWidth, value);
        }

        static ModalOverlay()
        {
            IsOpenProperty.Changed.AddClassHandler<ModalOverlay>((x, _) => x.UpdatePseudoClasses());
            BoundsProperty.Changed.AddClassHandler<ModalOverlay>((x, _) => x.AvailableWidth = Math.Max(0, x.Bounds.Width - 48));
        }

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            if (e.NameScope.Find<Border>("PART_Backdrop") is { } backdrop)
                backdrop.PointerPressed += (_, args) =>
                {
                    if (CloseOnBackdropClick && Close())
                        args.Handled = true;
                };
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _topLevel = TopLevel.GetTopLevel(this);
            _topLevel?.AddHandler(KeyDownEvent, OnTopLevelKeyDown, RoutingStrategies.Tunnel);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            _topLevel?.RemoveHandler(KeyDownEvent, OnTopLevelKeyDown);
            _topLevel = null;
            base.OnDetachedFromVisualTree(e);
        }

        private void OnTopLevelKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && IsOpen && IsEffectivelyVisible && CloseOnEscape && Close())
                e.Handled = true;
        }

        private bool Close()
        {
            if (ClosingCommand?.CanExecute(null) != true)
                return false;
            ClosingCommand.Execute(null);
            return true;
        }

        private void UpdatePseudoClasses()
        {
            PseudoClasses.Set(":open", IsOpen);
        }
    }
}
