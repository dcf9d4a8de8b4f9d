namespace HeadExtension.Core.Services
{
    /// <summary>
    /// Marks the settings' fixed default values; they are read through IPreferences.
    /// </summary>
    public interface IDefaultPreferences
    {
    }
}
