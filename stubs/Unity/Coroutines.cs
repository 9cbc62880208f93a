// Stands in for the Unity engine: coroutines, yield instructions and asynchronous operations.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    /// <summary>Something a coroutine can wait for by yielding it.</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Only isDone exists here, backed by this flag. Unity's AsyncOperation also offers
        /// progress, priority, allowSceneActivation and a completed event.
        /// </summary>
        internal bool done;

        public virtual bool isDone => done;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    /// <summary>Runs every coroutine once per frame, after Update.</summary>
    internal static class Coroutines
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            running.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            foreach (Coroutine c in running.ToArray())
                if (c.owner == (object)owner && !c.done && match(c))
                    Finish(c);
        }

        internal static void Tick()
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done)
                    continue;
                if (!Object.Alive(c.owner) || !c.owner.gameObject.activeInHierarchy)
                {
                    Finish(c);
                    continue;
                }
                if (Ready(c))
                    Step(c);
            }
            running.RemoveAll(c => c.done);
        }

        static bool Ready(Coroutine c)
        {
            switch (c.waitFor)
            {
                case null:
                    return true;
                case Coroutine inner:
                    return inner.done;
                case AsyncOperation op:
                    return op.isDone;
                default:
                    return true;
            }
        }

        /// <summary>Runs the routine to its next yield; a yielded IEnumerator runs inside it to completion.</summary>
        static void Step(Coroutine c)
        {
            c.waitFor = null;
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(c);
                    return;
                }
                if (c.done)
                    return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0)
                    {
                        c.done = true;
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.waitFor = y;
                return;
            }
        }

        static void Finish(Coroutine c)
        {
            c.done = true;
            while (c.stack.Count > 0)
            {
                try
                {
                    (c.stack.Pop() as IDisposable)?.Dispose();
                }
                catch (Exception)
                {
                    // A routine's cleanup that fails on a destroyed object is dropped, as the engine does.
                }
            }
        }
    }
}
