// Stands in for the Steam client library (Steamworks) and the game's SteamManager: one signed-in player whose web
// API ticket (UTF-8 "steam:<steamId>:<persona>") arrives through a callback on a later frame.
using System;
using System.Collections.Generic;
using System.Text;
using Steamworks;
using UnityEngine;

/// <summary>
/// SteamManager pumps SteamCallbacks once per frame. GetAuthTicketForWebApi hands out increasing
/// handles and queues a response stamped with the current frame. Run delivers that response on a
/// later frame to every handler registered through Callback&lt;T&gt;.Create for the same type,
/// unless CancelAuthTicket removed it first.
/// </summary>
public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public static bool disableAchievements;
    public bool initialized;

    private void Awake()
    {
        instance = this;
        initialized = true;
    }

    // Steam answers requests by callbacks that the game pumps each frame.
    private void Update() => SteamCallbacks.Run();
}

namespace Steamworks
{
    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);
        public uint m_HAuthTicket;

        public HAuthTicket(uint value) { m_HAuthTicket = value; }

        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public override bool Equals(object obj) => obj is HAuthTicket t && Equals(t);
        public override int GetHashCode() => (int)m_HAuthTicket;
        public override string ToString() => m_HAuthTicket.ToString();
        public static bool operator ==(HAuthTicket a, HAuthTicket b) => a.Equals(b);
        public static bool operator !=(HAuthTicket a, HAuthTicket b) => !a.Equals(b);
    }

    public enum EResult
    {
        k_EResultOK = 1,
    }

    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private readonly DispatchDelegate _func;

        private Callback(DispatchDelegate func) { _func = func; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            SteamCallbacks.Register(typeof(T), o => callback._func((T)o));
            return callback;
        }
    }

    public static class SteamUser
    {
        private static uint _nextTicket;

        /// <summary>The signed-in player: "Player" unless DAILYSEEDS_STEAM_PERSONA names another; each persona has
        /// its own id (76561190000000001 for "Player") unless DAILYSEEDS_STEAM_ID gives one.</summary>
        public static string PersonaName
        {
            get
            {
                string name = Environment.GetEnvironmentVariable("DAILYSEEDS_STEAM_PERSONA");
                return string.IsNullOrWhiteSpace(name) ? "Player" : name.Trim();
            }
        }

        public static ulong SteamId
        {
            get
            {
                if (ulong.TryParse(Environment.GetEnvironmentVariable("DAILYSEEDS_STEAM_ID"), out ulong id)) return id;
                string persona = PersonaName;
                if (persona == "Player") return 76561190000000001UL;
                uint hash = 2166136261;
                foreach (byte b in Encoding.UTF8.GetBytes(persona)) hash = (hash ^ b) * 16777619;
                return 76561190000000002UL + hash % 1000000UL;
            }
        }

        public static HAuthTicket GetAuthTicketForWebApi(string identity)
        {
            var handle = new HAuthTicket(++_nextTicket);
            // A real Steam web API ticket is opaque binary data issued by Steam. This stub instead
            // builds a readable UTF-8 text from the id and the persona name, and it always reports
            // success.
            byte[] ticket = Encoding.UTF8.GetBytes("steam:" + SteamId + ":" + PersonaName);
            SteamCallbacks.Post(new GetTicketForWebApiResponse_t
            {
                m_hAuthTicket = handle,
                m_eResult = EResult.k_EResultOK,
                m_cubTicket = ticket.Length,
                m_rgubTicket = ticket
            });
            return handle;
        }

        // A ticket cancelled before its answer arrived is never answered.
        public static void CancelAuthTicket(HAuthTicket ticket) =>
            SteamCallbacks.Drop(r => r is GetTicketForWebApiResponse_t t && t.m_hAuthTicket == ticket);
    }

    /// <summary>Results waiting for the next pump (SteamManager.Update); a result never arrives in the frame that
    /// asked for it.</summary>
    internal static class SteamCallbacks
    {
        private static readonly List<(Type Type, Action<object> Handler)> Handlers = new List<(Type, Action<object>)>();
        private static readonly List<(int Frame, object Result)> Queue = new List<(int, object)>();

        public static void Register(Type type, Action<object> handler) => Handlers.Add((type, handler));

        public static void Post(object result) => Queue.Add((Time.frameCount, result));

        public static void Drop(Predicate<object> match) => Queue.RemoveAll(q => match(q.Result));

        public static void Run()
        {
            var due = Queue.FindAll(q => q.Frame < Time.frameCount);
            Queue.RemoveAll(q => q.Frame < Time.frameCount);
            foreach (var (_, result) in due)
                foreach (var (type, handler) in Handlers.ToArray())
                    if (type == result.GetType()) handler(result);
        }
    }
}
