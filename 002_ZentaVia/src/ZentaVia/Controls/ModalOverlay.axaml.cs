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

        static ModalOverlay()
        {
            IsOpenProperty.Changed.AddClassHandler<ModalOverlay>((x, _) => x.UpdatePseudoClasses());
        }

        private void UpdatePseudoClasses()
        {
            PseudoClasses.Set(":open", IsOpen);
        }
    }
}
