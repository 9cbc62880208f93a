/*
 * Requests a Steam Web API auth ticket for the "dailyseeds" identity and hex-encodes it for the
 * server. Request yields frames until the callback stores a ticket or an error, or until 10
 * seconds of unscaled time pass. On every path it calls done exactly once, with either a ticket or
 * an error message. Request state is static, so only the latest request is tracked, and callbacks
 * for other handles are ignored. Release cancels the outstanding ticket handle.
 */
using System;
using System.Collections;
using DailySeeds.Core;
using Steamworks;
using UnityEngine;

namespace DailySeeds.Net
{
    /// <summary>
    /// Proof of who the player is: a Steam web API ticket, hex-encoded for the server.
    /// </summary>
    internal static class SteamTicket
    {
        public const string Identity = "dailyseeds";  // the identity the ticket is issued for

        const float TimeoutSeconds = 10f;

        static Callback<GetTicketForWebApiResponse_t> _callback;
        static string _ticket;
        static string _error;
        static HAuthTicket _waitingFor = HAuthTicket.Invalid;

        public static bool Available { get { return SteamManager.instance != null && SteamManager.instance.initialized; } }

        public static IEnumerator Request(Action<string, string> done)
        {
            if (!Available) { done(null, "Steam is not running"); yield break; }

            if (_callback == null)
                _callback = Callback<GetTicketForWebApiResponse_t>.Create(OnTicket);

            // Results of an earlier request are cleared before the new handle is recorded.
            _ticket = null;
            _error = null;
            _waitingFor = SteamUser.GetAuthTicketForWebApi(Identity);
            if (_waitingFor == HAuthTicket.Invalid) { done(null, "Steam did not create a ticket"); yield break; }

            var until = Time.unscaledTime + TimeoutSeconds;
            while (_ticket == null && _error == null && Time.unscaledTime < until)
                yield return null;

            // Example: if neither a ticket nor an error arrives within 10 seconds, done receives
            // null and "Steam ticket timed out".
            done(_ticket, _ticket != null ? null : _error ?? "Steam ticket timed out");
        }

        public static void Release()
        {
            // Nothing is cancelled when no ticket handle is outstanding, so repeated calls are
            // harmless.
            if (_waitingFor == HAuthTicket.Invalid) return;
            try { SteamUser.CancelAuthTicket(_waitingFor); } catch { }
            _waitingFor = HAuthTicket.Invalid;
        }

        static void OnTicket(GetTicketForWebApiResponse_t r)
        {
            // Only the handle from the latest Request is accepted. Results for earlier or foreign
            // handles are dropped.
            if (r.m_hAuthTicket != _waitingFor) return; // someone else's ticket, or a stale one
            if (r.m_eResult != EResult.k_EResultOK || r.m_rgubTicket == null)
            {
                _error = "Steam ticket failed: " + r.m_eResult;
                return;
            }
            var sb = new System.Text.StringBuilder(r.m_cubTicket * 2);
            // Each byte becomes two lowercase hex digits, bounded by both the reported size and
            // the array length. Example: bytes 0x0A and 0xFF give "0aff".
            for (int i = 0; i < r.m_cubTicket && i < r.m_rgubTicket.Length; i++) sb.Append(r.m_rgubTicket[i].ToString("x2"));
            _ticket = sb.ToString();
            DebugLog.Verbose("Steam ticket received (" + r.m_cubTicket + " bytes).");
        }
    }
}
