using System;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// Delivers messages to subscribers by message type, without sender and receiver knowing each
    /// other.
    /// </summary>
    public interface IMessenger
    {
        void Send<TMessage>(TMessage message);

        void Subscribe<TMessage>(object subscriber, Action<TMessage> deliveryAction) where TMessage : class;

        void Unsubscribe<TMessage>(object subscriber) where TMessage : class;
    }
}
