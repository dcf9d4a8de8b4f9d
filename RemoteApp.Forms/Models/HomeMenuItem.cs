namespace RemoteApp.Forms.Models
{
    /// <summary>
    /// One entry of the side menu; Icon is a resource name under Resources, e.g. "Menu.icon_radio.png".
    /// </summary>
    public class HomeMenuItem
    {
        public MenuItemType Id { get; set; }

        public string Title { get; set; }

        public string Icon { get; set; }
    }
}
