/*
 * Holds a single active flag, true from construction, and on every Activate or Deactivate call
 * sets it and broadcasts an AppStateChangeMessage carrying the new value.
 */
using HeadExtension.Core.Messages;
using Serilog;

namespace HeadExtension.Core.Services
{
    public class AppState : IAppState
    {
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;
        private bool _active = true;

        public AppState(IMessenger messenger, ILogger logger)
        {
            _messenger = messenger;
            _logger = logger;
        }

        public bool Active => _active;

        public void Activate()
        {
            _logger.Debug("Activating");
            _active = true;
            // The message goes out even when the flag was already true, so subscribers can receive
            // repeated notifications.
            _messenger.Send(new AppStateChangeMessage(this, _active));
        }

        public void Deactivate()
        {
            _logger.Debug("Deactivating");
            _active = false;
            _messenger.Send(new AppStateChangeMessage(this, _active));
        }
    }
}
