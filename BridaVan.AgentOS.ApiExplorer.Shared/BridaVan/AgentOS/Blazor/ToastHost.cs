/*
 * Renders the current toasts from the injected ToastService and re-renders whenever the service
 * raises Changed. The handler is attached in OnInitialized and detached in Dispose. Each toast has
 * a close button that passes the toast's Id to the service's Dismiss method.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.AgentOS.Blazor
{
    public enum NoticeKind
    {
        Info,
        Success,
        Error
    }
}

namespace BridaVan.AgentOS.Blazor.Components.Shared
{
    public class ToastHost : ComponentBase, IDisposable
    {
        [Inject] private ToastService Toasts { get; set; } = default!;

        protected override void OnInitialized()
        {
            Toasts.Changed += OnChanged;
        }

        /// <summary>
        /// Changed may be raised outside the renderer's context, so the render request goes through
        /// InvokeAsync.
        /// </summary>
        private void OnChanged() => InvokeAsync(StateHasChanged);

        /// <summary>
        /// Detaching the handler stops the service from keeping this component alive and calling it
        /// after it is gone.
        /// </summary>
        public void Dispose()
        {
            Toasts.Changed -= OnChanged;
        }

        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "toast-host");

            foreach (var toast in Toasts.Toasts)
            {
                b.OpenElement(2, "div");
                // The class comes from the kind's lower-cased name; for example, a kind of Success
                // gives "toast toast-success".
                b.AddAttribute(3, "class", "toast toast-" + toast.Kind.ToString().ToLowerInvariant());
                // Keying each element by Id keeps the remaining toasts matched to their own
                // elements when one of them is removed.
                b.SetKey(toast.Id);

                b.OpenElement(4, "span");
                b.AddAttribute(5, "class", "toast-message");
                b.AddContent(6, toast.Message);
                b.CloseElement();

                b.AddMarkupContent(7, "\n            ");

                b.OpenElement(8, "button");
                b.AddAttribute(9, "class", "toast-close");
                // Each lambda captures its own loop variable, so each button dismisses its own
                // toast.
                b.AddAttribute(10, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Toasts.Dismiss(toast.Id)));
                b.AddAttribute(11, "aria-label", "Dismiss");
                b.AddMarkupContent(12, "×");
                b.CloseElement();

                b.CloseElement();
            }

            b.CloseElement();
        }
    }
}
