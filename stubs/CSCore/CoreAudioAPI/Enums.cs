// Replacement for CSCore's endpoint enums, used because NuGet does not serve CSCore. Each member is
// valued as Windows' Core Audio constant, so that on Windows it passes on to NAudio.Wasapi as it
// is. The stand-in elsewhere has render endpoints only, all active, and one default for every role.
namespace CSCore.CoreAudioAPI
{
    public enum DataFlow
    {
        Render = 0
    }

    public enum DeviceState
    {
        Active = 1
    }

    public enum Role
    {
        Multimedia = 1
    }
}
