// Replacement for the maker's device library: the device's control calls, as JSON posted over HTTP.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Albeno.Net.Rpc
{
    /// <summary>
    /// Each call posts {"method": name, "params": [...]} to the control URL and gets back
    /// {"result": ...} or {"error": "..."}. Axis indexes are 0-based.
    /// </summary>
    public sealed class IdsClient
    {
        private readonly string _url;
        private readonly HttpClient _http = new HttpClient();

        public IdsClient(string url)
        {
            _url = url;
            _http.DefaultRequestHeaders.ExpectContinue = false;
        }

        /// <summary>
        /// Checks that the device answers; calls work without it.
        /// </summary>
        public Task ConnectAsync(CancellationToken ct) => InvokeAsync("GetCurrentMode", ct);

        public void Disconnect()
        {
            _http.Dispose();
        }

        public Task<IdsMode> GetCurrentModeAsync(CancellationToken ct) => CallAsync<IdsMode>("GetCurrentMode", ct);

        public Task<bool> GetPilotLaserEnabledAsync(CancellationToken ct) => CallAsync<bool>("GetPilotLaserEnabled", ct);

        public Task SetPilotLaserEnabledAsync(bool enabled, CancellationToken ct) => InvokeAsync("SetPilotLaserEnabled", ct, enabled);

        public Task<bool> GetEcuEnabledAsync(CancellationToken ct) => CallAsync<bool>("GetEcuEnabled", ct);

        public Task SetEcuEnabledAsync(bool enabled, CancellationToken ct) => InvokeAsync("SetEcuEnabled", ct, enabled);

        public Task<int> GetMasterAxisAsync(CancellationToken ct) => CallAsync<int>("GetMasterAxis", ct);

        public Task SetMasterAxisAsync(int axis, CancellationToken ct) => InvokeAsync("SetMasterAxis", ct, axis);

        public Task<IdsPassMode> GetPassModeAsync(CancellationToken ct) => CallAsync<IdsPassMode>("GetPassMode", ct);

        public Task SetPassModeAsync(IdsPassMode passMode, CancellationToken ct) => InvokeAsync("SetPassMode", ct, (int)passMode);

        public async Task<(string Error, string Recommendation, int Contrast, int ContrastOffset, int CalibratedContrast)> GetContrastInPermilleAsync(int axis, CancellationToken ct)
        {
            var result = await InvokeAsync("GetContrastInPermille", ct, axis).ConfigureAwait(false);
            return ((string)result["error"], (string)result["recommendation"], (int)result["contrast"], (int)result["contrastOffset"], (int)result["calibratedContrast"]);
        }

        public Task GotoIdleModeAsync(CancellationToken ct) => InvokeAsync("GotoIdleMode", ct);

        public Task StartOpticsAlignmentAsync(CancellationToken ct) => InvokeAsync("StartOpticsAlignment", ct);

        public Task StartMeasurementAsync(CancellationToken ct) => InvokeAsync("StartMeasurement", ct);

        public Task SetInitModeAsync(int initMode, CancellationToken ct) => InvokeAsync("SetInitMode", ct, initMode);

        public Task<string[]> GetActivatedFeaturesAsync(CancellationToken ct) => CallAsync<string[]>("GetActivatedFeatures", ct);

        public Task SetDeviceName(string name, CancellationToken ct) => InvokeAsync("SetDeviceName", ct, name);

        public Task<int> GetSignalQualityAsync(int axis, CancellationToken ct) => CallAsync<int>("GetSignalQuality", ct, axis);

        public async Task<(string Error, string Recommendation)> GetAxisError(int axis, CancellationToken ct)
        {
            var result = await InvokeAsync("GetAxisError", ct, axis).ConfigureAwait(false);
            return ((string)result["error"], (string)result["recommendation"]);
        }

        public Task ResetErrorAsync(CancellationToken ct) => InvokeAsync("ResetError", ct);

        private async Task<T> CallAsync<T>(string method, CancellationToken ct, params object[] args)
        {
            return (await InvokeAsync(method, ct, args).ConfigureAwait(false)).ToObject<T>();
        }

        private async Task<JToken> InvokeAsync(string method, CancellationToken ct, params object[] args)
        {
            ct.ThrowIfCancellationRequested();
            var request = new JObject { ["method"] = method, ["params"] = new JArray(args) };
            using (var content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json"))
            using (var response = await _http.PostAsync(_url, content, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var reply = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (reply["error"] != null)
                {
                    throw new InvalidOperationException($"The device refused {method}: {reply["error"]}");
                }

                return reply["result"];
            }
        }
    }
}
