/*
 * Touch direction, with Up as 0 and Down as 1.
 */
namespace HeadExtension.Core
{
    public enum TouchType
    {
        Up = 0,
        Down = 1
    }
}
