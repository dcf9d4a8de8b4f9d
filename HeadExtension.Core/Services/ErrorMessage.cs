/*
 * Holds an error message text, exposed read-only through Message.
 */
namespace HeadExtension.Core.Services
{
    public class ErrorMessage
    {
        private readonly string _message;

        public ErrorMessage(object sender, string message)
        {
            _message = message;
        }

        public string Message => _message;
    }
}
