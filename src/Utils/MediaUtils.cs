/*
 * Plays the Windows asterisk system sound as a short audible beep.
 */
namespace TorviLor.Utils
{
    using System.Media;

    internal class MediaUtils
    {
        public static void Beep()
        {
            SystemSounds.Asterisk.Play();
        }
    }
}
