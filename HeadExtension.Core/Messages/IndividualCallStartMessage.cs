/*
 * Payload-free message whose type alone signals an individual call starting.
 */
namespace HeadExtension.Core.Messages
{
    public class IndividualCallStartMessage
    {
        public IndividualCallStartMessage(object sender)
        {

        }
    }
}
