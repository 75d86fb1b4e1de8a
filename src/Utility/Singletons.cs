/*
 * Offers three ways to reach one shared instance per type argument: the component that woke last,
 * or a plain object made on first use.
 */
using System;
using UnityEngine;

namespace DORNEMEX.Utility
{
    // Instance is the component that Unity woke last.
    public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
    {
        public static T Instance { get; private set; }

        /// <summary>
        /// A subclass that overrides Awake must call base.Awake, or Instance is never set.
        /// </summary>
        protected virtual void Awake()
        {
            Instance = (T)this;
        }
    }

    // Made on first use.
    public static class BaseSingleton<T> where T : class, new()
    {
        static T g_instance;

        public static T Instance
        {
            get
            {
                if (g_instance == null)
                {
                    g_instance = new T();
                }
                return g_instance;
            }
        }
    }

    // Made on first use, through Lazy<T>.
    public static class LazySingleton<T> where T : class, new()
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode makes the instance only once, even when several
        /// threads ask at the same time.
        /// </summary>
        static readonly Lazy<T> g_instance = new Lazy<T>(() => new T());

        public static T Instance
        {
            get { return g_instance.Value; }
        }
    }
}
