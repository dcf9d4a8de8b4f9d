/*
 * Carries an integer status code with an optional class-typed payload.
 */
namespace HeadExtension.Core.Services
{
    public class Response<T> where T : class
    {
        public int Code { get; set; }

        public T Payload { get; set; }
    }
}
