/*
 * Holds the WebSocket settings drawn from handshake events, decides whether the WebSocket exchange
 * may run, and describes what changed between two settings objects. A selector over the server URL
 * is built at construction and left out of JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class WebSocketWorkerParams
    {
        public WebSocketWorkerParams(bool? handshakeSuccess, string url, string tgUocId, bool? wsMode, TimeSpan? keepAlive)
        {
            HandshakeSuccess = handshakeSuccess;
            Url = url;
            TgUocId = tgUocId;
            WsMode = wsMode;
            KeepAlive = keepAlive;

            // With a blank url no selector is built, and ExchangeAllowed is false anyway.
            if (!string.IsNullOrWhiteSpace(url))
            {
                ServerSelector = new WebSocketServerSelector(url);
            }
        }

        public bool? HandshakeSuccess { get; }
        public string Url { get; }
        public string TgUocId { get; }
        public bool? WsMode { get; }
        public TimeSpan? KeepAlive { get; }

        [JsonIgnore]
        public WebSocketServerSelector ServerSelector { get; }

        /// <summary>
        /// All four must hold: a successful handshake, a URL, a front id, and WebSocket mode turned
        /// on.
        /// </summary>
        [JsonIgnore]
        public bool ExchangeAllowed => HandshakeSuccess == true && !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(TgUocId) && WsMode == true;

        /// <summary>
        /// Returns null when nothing differs. When oldParams is null, only the non-null fields show
        /// up; for example, HandshakeSuccess true alone gives "HandshakeSuccess = True".
        /// </summary>
        public string CompareTo(WebSocketWorkerParams oldParams)
        {
            var paramsDiff = new List<string>();
            if (oldParams?.HandshakeSuccess != HandshakeSuccess)
            {
                paramsDiff.Add($"HandshakeSuccess = {HandshakeSuccess}");
            }
            if (oldParams?.Url != Url)
            {
                paramsDiff.Add("Url = " + Url);
            }
            if (oldParams?.TgUocId != TgUocId)
            {
                paramsDiff.Add("TgUocId = " + TgUocId);
            }
            if (oldParams?.WsMode != WsMode)
            {
                paramsDiff.Add($"WsMode = {WsMode}");
            }
            if (oldParams?.KeepAlive != KeepAlive)
            {
                paramsDiff.Add($"KeepAlive = {KeepAlive?.TotalSeconds}");
            }

            if (!paramsDiff.Any())
            {
                return null;
            }
            return string.Join("; ", paramsDiff);
        }
    }
}
