// Stand-in for the maker's JetBrains.DataFlow: lifetimes whose actions run in reverse order when
// they end.
using System;
using System.Collections.Generic;

namespace JetBrains.DataFlow
{
    public class Lifetime
    {
        private readonly Stack<Action> myActions = new Stack<Action>();

        public void AddAction(Action action)
        {
            myActions.Push(action);
        }

        public void AddDispose(IDisposable disposable)
        {
            AddAction(disposable.Dispose);
        }

        internal void Terminate()
        {
            while (myActions.Count != 0)
                myActions.Pop()();
        }
    }

    public static class Lifetimes
    {
        /// <summary>
        /// Ends the lifetime when the action returns or throws.
        /// </summary>
        public static void Using(Action<Lifetime> action)
        {
            var lifetime = new Lifetime();
            try
            {
                action(lifetime);
            }
            finally
            {
                lifetime.Terminate();
            }
        }
    }

    public static class EternalLifetime
    {
        /// <summary>
        /// Never terminated, so its actions never run.
        /// </summary>
        public static readonly Lifetime Instance = new Lifetime();
    }
}
