/*
 * Adapts Xamarin.Forms MessagingCenter to IMessenger, keying each message by its type's simple
 * name and sending it as this FormsMessenger.
 */
using System;
namespace HeadExtension.Core.Services
{
    public class FormsMessenger : IMessenger
    {
        public FormsMessenger()
        {
        }

        public void Send<TMessage>(TMessage message)
        {
            Xamarin.Forms.MessagingCenter.Send(this, typeof(TMessage).Name, message);
        }

        public void Subscribe<TMessage>(object subscriber, Action<TMessage> deliveryAction) where TMessage : class
        {
            // A delivery needs both the name key and the exact TMessage type that Send used, and
            // the sender must be a FormsMessenger.
            Xamarin.Forms.MessagingCenter.Subscribe<FormsMessenger, TMessage>(subscriber, typeof(TMessage).Name, (sender, args) => {
                deliveryAction(args);
            });
        }

        public void Unsubscribe<TMessage>(object subscriber) where TMessage : class
        {
            Xamarin.Forms.MessagingCenter.Unsubscribe<FormsMessenger, TMessage>(subscriber, typeof(TMessage).Name);
        }
    }
}
