// Stand-in for Photon PUN (Photon.Pun): one client, so an RPC to All runs the [PunRPC] method here and one to Others reaches no one.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool IsMasterClient { get; set; }
    }

    public enum RpcTarget { All, Others }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPCAttribute : Attribute { }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var calls = gameObject.Components
                .Select(c => (c, m: c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)))
                .Where(x => x.m != null && x.m.IsDefined(typeof(PunRPCAttribute)))
                .ToList();
            if (calls.Count == 0) throw new MissingMethodException($"No [PunRPC] method {methodName} on {gameObject.name}");
            if (target != RpcTarget.All) return;
            foreach (var (c, m) in calls) m.Invoke(c, parameters);
        }
    }
}
