/*
 * Stores the dispatcher and enabled flag handed to InitAsync, whose task is already complete when
 * returned.
 */
using System.Threading.Tasks;
using Windows.UI.Core;

namespace Papa
{
    public class SystemOptions
    {
        private CoreDispatcher dispatcher;
        private bool enabled;

        public Task InitAsync(CoreDispatcher dispatcher, bool enabled)
        {
            this.dispatcher = dispatcher;
            this.enabled = enabled;
            return Task.CompletedTask;
        }
    }
}
