/*
 * The side menu's entries; HomeMenuItem.Id holds one of them.
 */
namespace RemoteApp.Forms
{
    public enum MenuItemType
    {
        PushToTalk,
        Settings,
        Help,
        About
    }
}
