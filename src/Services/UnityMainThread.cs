using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Elbevo.Services
{
    /// <summary>
    /// Fuehrt Code auf dem Unity-Hauptthread aus.
    ///
    /// Unity-APIs laufen nur auf dem Hauptthread; Arbeit aus fremden Threads
    /// wird ueber den beim Start erfassten SynchronizationContext dorthin
    /// zurueckgereicht.
    /// </summary>
    public static class UnityMainThread
    {
        private static SynchronizationContext _context;

        /// <summary>
        /// Erfasst den SynchronizationContext des Hauptthreads vor dem Laden der ersten Szene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Capture()
        {
            // BeforeSceneLoad runs on the main thread, so this captures the main thread's context.
            _context = SynchronizationContext.Current;
            if (_context == null)
            {
                Debug.LogError("[UnityMainThread] Kein SynchronizationContext -- Aufrufe aus fremden Threads koennen nicht zurueckgereicht werden.");
            }
        }

        /// <summary>
        /// If no context was captured, every thread counts as the main thread and all work runs
        /// inline on the caller's thread.
        /// </summary>
        public static bool IsCurrent => _context == null
                                        || SynchronizationContext.Current == _context;

        /// <summary>
        /// Fuehrt die Arbeit auf dem Hauptthread aus und liefert ihr Ergebnis.
        /// </summary>
        public static Task<T> Run<T>(Func<Task<T>> work)
        {
            if (IsCurrent)
            {
                // Runs inline instead of posting. This saves a frame's delay and avoids a deadlock
                // if the main thread blocks on the result.
                return work();
            }

            var completion = new TaskCompletionSource<T>();
            // The posted lambda is async void. The try/catch is what routes a failure into the
            // returned task instead of losing it in the context.
            _context.Post(async _ =>
            {
                try
                {
                    completion.SetResult(await work());
                }
                catch (Exception e)
                {
                    completion.SetException(e);
                }
            }, null);
            return completion.Task;
        }

        /// <summary>
        /// Fuehrt die Arbeit auf dem Hauptthread aus.
        /// </summary>
        public static async Task Run(Func<Task> work)
        {
            // Reuses the generic version; the dummy result is discarded.
            await Run(async () =>
            {
                await work();
                return true;
            });
        }

        /// <summary>
        /// Stellt die Arbeit auf den Hauptthread, ohne auf sie zu warten;
        /// Ausnahmen werden geloggt.
        /// </summary>
        public static void Post(Action work)
        {
            if (IsCurrent)
            {
                // On the main thread, exceptions reach the caller directly. On the posted path
                // they are only logged.
                work();
                return;
            }

            _context.Post(_ =>
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    // Nobody awaits posted work, so logging is the only place a failure shows up.
                    Debug.LogException(e);
                }
            }, null);
        }
    }
}
