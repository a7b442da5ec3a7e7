// Replacement for CSCore's MMDeviceEnumerator, used because NuGet does not serve CSCore. On Windows
// it hands on to NAudio.Wasapi's enumerator: the system's endpoints and its default one. Elsewhere,
// with no Windows audio host, it is a stand-in that lists one render endpoint, also the default.
namespace CSCore.CoreAudioAPI
{
    using System;
    using System.Collections.Generic;

    using CSCore;

    using Wasapi = NAudio.CoreAudioApi;

    public class MMDeviceEnumerator
    {
        private static readonly MMDevice Speakers =
            new MMDevice("{0.0.0.00000000}.{stand-in-render}", "Speakers (stand-in)", new WaveFormat(48000, 2));

        public MMDevice[] EnumAudioEndpoints(DataFlow dataFlow, DeviceState stateMask)
        {
            if (OperatingSystem.IsWindows())
            {
                using (var enumerator = new Wasapi.MMDeviceEnumerator())
                using (var endpoints = enumerator.EnumerateAudioEndPoints((Wasapi.DataFlow)dataFlow, (Wasapi.DeviceState)stateMask))
                {
                    var devices = new List<MMDevice>();
                    foreach (var endpoint in endpoints)
                    {
                        devices.Add(new MMDevice(endpoint));
                    }

                    return devices.ToArray();
                }
            }

            return new[] { Speakers };
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            if (OperatingSystem.IsWindows())
            {
                using (var enumerator = new Wasapi.MMDeviceEnumerator())
                {
                    return new MMDevice(enumerator.GetDefaultAudioEndpoint((Wasapi.DataFlow)dataFlow, (Wasapi.Role)role));
                }
            }

            return Speakers;
        }
    }
}
