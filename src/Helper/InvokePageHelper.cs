using Microsoft.JSInterop;
using System;
namespace Pelremex.Component.PDFViewer.Helper
{
    /// <summary>
    /// Handed to the script's intersection observer, which reports through it the page now in view.
    /// </summary>
    public class InvokePageHelper
    {
        private readonly Action<int> action;

        public InvokePageHelper(Action<int> action)
        {
            this.action = action;
        }

        /// <summary>
        /// Called from JS with the number of the page mostly in view.
        /// </summary>
        [JSInvokable]
        public void UpdatePageNow(int pageNow)
        {
            action(pageNow);
        }
    }
}
