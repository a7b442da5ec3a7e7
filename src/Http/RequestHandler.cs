/*
 * Serves a local web UI and a small API over the WebSocketSharp HTTP server. The constructor hooks
 * OnGet onto the server's GET event. OnGet returns 404 when the web UI setting is off, hands paths
 * under /v1/api/ to HandleApi, and otherwise sends a static file from the web-ui folder. HandleApi
 * dispatches on the exact request path to list devices, pair, unpair, ping, enable or disable
 * them, or cycle a device's body position. It also toggles the stable-connection flag and switches
 * audio-to-haptic on or off. Devices and settings are fetched through AppCtx and
 * GlobalConfigViewModel.Instance rather than owned by this class.
 */
using System;
using System.Linq;
using System.Text;
using TorviLor.Audio.Model;
using TorviLor.Bluetooth;
using TorviLor.Properties;
using TorviLor.Model;
using TorviLor.Utils;
using TorviLor.ViewModel;
using log4net;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Net;
using WebSocketSharp.Server;

namespace TorviLor.Http
{
    class RequestHandler
    {
        private static ILog Logger = LogManager.GetLogger(typeof(RequestHandler));
        
        private readonly HttpServer _server;
        private readonly DeviceWatcherService _deviceWatcherService;

        /// <summary>
        /// Sets the static-file root and registers OnGet; the device service is resolved once here,
        /// so AppCtx must already hold it when the handler is created.
        /// </summary>
        public RequestHandler(HttpServer server)
        {
            _server = server;
            _server.DocumentRootPath = "web-ui/";
            _server.OnGet += OnGet;

            _deviceWatcherService = AppCtx.Get<DeviceWatcherService>();
        }

        /// <summary>
        /// Every GET lands here; any exception is logged and caught so it does not propagate out of
        /// the event handler.
        /// </summary>
        private void OnGet(object sender, HttpRequestEventArgs e)
        {
            try
            {
                // The setting is read on every request, so turning it off takes effect without
                // recreating the handler.
                if (!Settings.Default.IsEnableWebUi)
                {
                    e.Response.StatusCode = 404;
                    e.Response.Close();

                    return;
                }
                
                var req = e.Request;
                var res = e.Response;

                res.ContentEncoding = Encoding.UTF8;
                // Lets browser scripts from any origin call these endpoints.
                res.AppendHeader("Access-Control-Allow-Origin", "*");
                
                Logger.Warn("Request : " + req.RawUrl);
                
                // RawUrl keeps the query string, so "/" and the alias below match only when no
                // query is present, while the /v1/api/ prefix test still matches with one.
                var path = req.RawUrl;
                if (path == "/")
                {
                    path += "index.html";
                }

                // This alias maps to "index.html" without a leading slash, unlike the root case
                // above.
                if (path == "/audio-to-haptic/v1")
                {
                    path = "index.html";
                }


                if (path.StartsWith("/v1/api/"))
                {
                    HandleApi(req, res);
                    return;
                }

                // A null result means no file was found for the path, and it becomes a 404.
                byte[] contents = _server.GetFile(path);

                if (contents == null)
                {
                    Logger.Error("404 : " + path);
                    e.Response.StatusCode = 404;
                    e.Response.Close();

                    return;
                }


                // check extends
                if (path.EndsWith(".html"))
                {
                    // Only .html and .js files get an explicit content type; other files, such as
                    // images or CSS, are sent without one.
                    res.ContentType = "text/html";
                }

                if (path.EndsWith(".js"))
                {
                    res.ContentType = "application/javascript";
                }

                res.WriteContent(contents);

                res.Close();
            } catch (Exception error)
            {
                Logger.Error(error.Message ?? "", error);
            }
        }

        /// <summary>
        /// Routes on AbsolutePath, which excludes the query string, so parameters like id or volume
        /// do not affect routing; unknown paths get a 404, and failed device actions answer 500
        /// with the text "not found".
        /// </summary>
        private void HandleApi(HttpListenerRequest req, HttpListenerResponse res)
        {
            res.ContentType = "application/json";
            var path = req.Url.AbsolutePath;

            // This is a separate if outside the else-if chain below, so it must return to avoid
            // falling into that chain.
            if (req.Url.AbsolutePath.Equals("/v1/api/devices/scanned"))
            {
                // Scanned means not yet paired; the paired endpoint below is its complement, and
                // the bare devices endpoint returns both.
                var devices = _deviceWatcherService.GetDevices().Where(device => !device.Paired);

                RenderDevices(new System.Collections.Generic.List<TactosyDevice>(devices), res);
                return;
            }

            if (path.Equals("/v1/api/devices/paired"))
            {
                var devices = _deviceWatcherService.GetDevices().Where(device => device.Paired);

                RenderDevices(new System.Collections.Generic.List<TactosyDevice>(devices), res);
            }
            else if (path.Equals("/v1/api/devices"))
            {
                RenderDevices(new System.Collections.Generic.List<TactosyDevice>(_deviceWatcherService.GetDevices()), res);
            }
            else if (path.Equals("/v1/api/pair"))
            {
                // Null covers a missing, unparsable or unknown id; pairing an already paired
                // device is also answered as "not found".
                var device = GetDeviceFromRequestParam(req);
                if (device != null && !device.Paired)
                {
                    device.Pair();
                }
                else
                {
                    res.StatusCode = 500;

                    var buff = System.Text.Encoding.UTF8.GetBytes("not found");
                    res.WriteContent(buff);
                }

                res.Close();
            }
            else if (path.Equals("/v1/api/unpair"))
            {
                var device = GetDeviceFromRequestParam(req);
                if (device != null && device.Paired)
                {
                    device.Unpair();
                }
                else
                {
                    res.StatusCode = 500;

                    var buff = System.Text.Encoding.UTF8.GetBytes("not found");
                    res.WriteContent(buff);
                }

                res.Close();
            } else if (path.Equals("/v1/api/unpairAll"))
            {
                // Needs no id; every paired device is unpaired and the reply body is empty.
                foreach (var device in _deviceWatcherService.GetDevices())
                {
                    if (device.Paired)
                    {
                        device.Unpair();
                    }
                }
                
                res.Close();
            }
            else if (path.Equals("/v1/api/ping"))
            {
                // Requires a live connection, not just pairing.
                var tactosyDevice = GetDeviceFromRequestParam(req);
                if (tactosyDevice != null && tactosyDevice.Connected == ConnectStatus.Connected)
                {
                    // The ping runs on the thread pool and the response is closed right away, so
                    // the client learns only that the request was accepted, not whether the ping
                    // succeeded.
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        await tactosyDevice.Ping(1000);
                    });
                }
                else
                {
                    res.StatusCode = 500;

                    var buff = System.Text.Encoding.UTF8.GetBytes("not found");
                    res.WriteContent(buff);
                }
                
                res.Close();
            } 
            else if (path.Equals("/v1/api/enable"))
            {
                var device = GetDeviceFromRequestParam(req);
                if (device != null && device.Paired)
                {
                    device.SetEnable(true);
                }
                else
                {
                    res.StatusCode = 500;

                    var buff = System.Text.Encoding.UTF8.GetBytes("not found");
                    res.WriteContent(buff);
                }

                res.Close();
            }
            else if (path.Equals("/v1/api/disable"))
            {
                var device = GetDeviceFromRequestParam(req);
                if (device != null && device.Paired)
                {
                    device.SetEnable(false);
                }
                else
                {
                    res.StatusCode = 500;

                    var buff = System.Text.Encoding.UTF8.GetBytes("not found");
                    res.WriteContent(buff);
                }

                res.Close();
            } 
            else if (path.Equals("/v1/api/toggleStableConnection"))
            {
                // Flips the flag and replies with an empty body; the next endpoint reads it back
                // as the text "true" or "false".
                var viewModel = GlobalConfigViewModel.Instance;
                viewModel.UseStableConnection = !viewModel.UseStableConnection;
                res.Close();
            }
            else if (path.Equals("/v1/api/stableConnection"))
            {
                var viewModel = GlobalConfigViewModel.Instance;
                var buff = System.Text.Encoding.UTF8.GetBytes(viewModel.UseStableConnection ? "true" : "false");
                res.WriteContent(buff);
                res.Close();
            }
            else if (path.Equals("/v1/api/audio-to-haptic/on"))
            {
                var setting = AppCtx.Get<AudioToHapticConfig>();
                // -1 is both the default and the result of a bad value, so a missing, unparsable
                // or negative conf-index leaves the current configuration unchanged.
                var index = GetNumberFromQueryString(req, "conf-index");
                if (index >= 0)
                {
                    setting.ConfigIndex = index;
                }

                // A volume that is present but not a number throws here, and the exception reaches
                // OnGet's catch after any conf-index change above has already been applied.
                if (req.QueryString.Contains("volume"))
                {
                    // Invariant culture: under a comma-decimal culture "0.5" would read as 5.
                    var volume = Convert.ToDouble(req.QueryString["volume"], System.Globalization.CultureInfo.InvariantCulture);
                    // Giving a volume also marks audio-to-haptic as on in the player option;
                    // without a volume the player's option is left as it was.
                    AppCtx.Get<HapticFeedbackPlayer>().SDKAudioToHapticOption = new SdkAudioToHapticOption()
                    {
                        Volume = (float) volume,
                        IsAudioToHapticOn = true,
                    };
                }

                // The setter is called only when the value actually changes.
                if (!setting.IsEnable)
                {
                    setting.IsEnable = true;
                }
                
                var buff = System.Text.Encoding.UTF8.GetBytes("success");
                res.WriteContent( buff);
                res.Close();
            }
            else if (path.Equals("/v1/api/audio-to-haptic/off"))
            {
                var setting = AppCtx.Get<AudioToHapticConfig>();
                // Resets the player option to Default and disables the config, undoing both
                // effects of the "on" endpoint.
                AppCtx.Get<HapticFeedbackPlayer>().SDKAudioToHapticOption = HapticFeedbackPlayer.Default;
                setting.IsEnable = false;
                
                var buff = System.Text.Encoding.UTF8.GetBytes("success");
                res.WriteContent( buff);
                res.Close();
            }
            else if (path.Equals("/v1/api/audio-to-haptic/configurations"))
            {
                // Replies with a JSON array holding one {"id", "name"} object for each setting, in
                // the order the settings are enumerated.
                var confs = AppCtx.Get<AudioToHapticConfig>().Settings;
                var configList = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>();
                foreach (var conf in confs)
                {
                    var dict = new System.Collections.Generic.Dictionary<string, string>();
                    dict["id"] = conf.Id;
                    dict["name"] = conf.Name;
                    
                    configList.Add(dict);
                }

                string serialized = JsonConvert.SerializeObject(configList);
                var buff = System.Text.Encoding.UTF8.GetBytes(serialized);

                res.WriteContent(buff);
                res.Close();
            }
            else if (path.Equals("/v1/api/position"))
            {
                var tactosyDevice = GetDeviceFromRequestParam(req);
                // Cycling needs at least two candidate positions; with one or none, the request is
                // answered as "not found".
                if (tactosyDevice != null && tactosyDevice.Paired && tactosyDevice.DeviceType.CandidatePositions.Count > 1)
                {
                    var types = tactosyDevice.DeviceType.CandidatePositions;

                    // Picks the next candidate and wraps around. With [A, B, C] and current B,
                    // 1+1=2 gives C; current C gives 3, which wraps to 0 and gives A; a position
                    // not in the list gives -1+1=0, so A.
                    var index = types.FindIndex(type => tactosyDevice.PositionType == type) + 1;
                    if (index >= types.Count)
                    {
                        index = 0;
                    }

                    tactosyDevice.PositionType = types[index];
                    // The color change and ping run after the response is closed, so the caller
                    // does not wait on device I/O.
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        // Vest, its front and back halves, and the finger glove get color 3; every
                        // other position gets color 1.
                        if (tactosyDevice.PositionType == Bhaptics.Tact.PositionType.Vest 
                            || tactosyDevice.PositionType == Bhaptics.Tact.PositionType.VestBack
                            || tactosyDevice.PositionType == Bhaptics.Tact.PositionType.VestFront
                            || tactosyDevice.PositionType == Bhaptics.Tact.PositionType.FingerGlove)
                        {
                            await tactosyDevice.ChangeColor(3);
                        }
                        else
                        {
                            await tactosyDevice.ChangeColor(1);
                        }

                        await tactosyDevice.Ping(500);
                    });
                }
                else
                {
                    res.StatusCode = 500;

                    var buff = System.Text.Encoding.UTF8.GetBytes("not found");
                    res.WriteContent(buff);
                }

                res.Close();
            }
            else
            {
                res.StatusCode = 404;

                res.Close();
            }
        }

        /// <summary>
        /// Returns defaultValue when the parameter is absent or Convert.ToInt32 throws: "2" gives
        /// 2, while "abc" or a value outside the int range logs an error and gives -1.
        /// </summary>
        private int GetNumberFromQueryString(HttpListenerRequest req, string queryParam, int defaultValue = -1)
        {
            try
            {
                if (req.QueryString.Contains(queryParam))
                {
                    var index = req.QueryString[queryParam];
                    return Convert.ToInt32(index);
                }
                
            } 
            catch (Exception error)
            {
                Logger.Error(error.Message ?? "", error);
            }

            return defaultValue;
        }

        /// <summary>
        /// Parses the id query parameter as an unsigned 64-bit number and looks it up among the
        /// current devices. An absent id, a malformed or negative value such as "-5", or no
        /// matching device all give null; the malformed and negative cases are logged first.
        /// </summary>
        private TactosyDevice GetDeviceFromRequestParam(HttpListenerRequest req)
        {
            try
            {
                if (req.QueryString.Contains("id"))
                {
                    var str = req.QueryString["id"];
                    var converted = Convert.ToUInt64(str);

                    return _deviceWatcherService.GetDevices().FirstOrDefault(device => device.Id == converted);
                }

                return null;
            } catch (Exception error)
            {
                Logger.Error(error.Message ?? "", error);
                return null;
            }
        }

        /// <summary>
        /// Serializes the whole device objects with JsonConvert and closes the response, so callers
        /// must not write to it afterwards.
        /// </summary>
        private void RenderDevices(System.Collections.Generic.List<TactosyDevice> tactosyDevices, HttpListenerResponse res)
        {
            var serialized = JsonConvert.SerializeObject(tactosyDevices);
            var buff = System.Text.Encoding.UTF8.GetBytes(serialized);

            res.WriteContent(buff);
            res.Close();
        }
    }
}
