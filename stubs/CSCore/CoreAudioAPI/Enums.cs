// Stand-in for CSCore's endpoint enums, used because NuGet does not serve CSCore. The stand-in has
// render endpoints only, all active, and one default for every role.
namespace CSCore.CoreAudioAPI
{
    public enum DataFlow
    {
        Render
    }

    public enum DeviceState
    {
        Active
    }

    public enum Role
    {
        Multimedia
    }
}
