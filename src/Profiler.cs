/*
 * Collects wall-clock timings per string key between start and stop calls and logs average,
 * maximum and minimum in microseconds. start, stop and print do nothing unless ValheimMod.DEV_MODE
 * is set. One stopwatch runs per key at a time, and statistics accumulate across runs until reset.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ValheimMod {
    public class Profiler {
        private static Dictionary<string, int> numEvaluations = new Dictionary<string, int>();
        private static Dictionary<string, double> timeElapsedTotal = new Dictionary<string, double>();
        private static Dictionary<string, double> timeElapsedMin = new Dictionary<string, double>();
        private static Dictionary<string, double> timeElapsedMax = new Dictionary<string, double>();
        private static Dictionary<string, Stopwatch> activeStopwatches = new Dictionary<string, Stopwatch>();

        public static void start(string key) {
            if (!ValheimMod.DEV_MODE) {
                return;
            }

            // Starting a running key logs a warning and restarts its timing, discarding the
            // earlier start.
            if (activeStopwatches.ContainsKey(key)) {
                Debug.LogWarning("Calling start() with already started key " + key);
            }

            activeStopwatches[key] = Stopwatch.StartNew();
        }

        public static void stop(string key) {
            if (!ValheimMod.DEV_MODE) {
                return;
            }

            // A stop without a matching start is logged and not counted.
            if (!activeStopwatches.ContainsKey(key)) {
                Debug.LogWarning("Attempted to call stop() with unstarted key " + key);
                return;
            }

            numEvaluations[key] = numEvaluations.ContainsKey(key) ? numEvaluations[key] + 1 : 1;
            long ticksElapsed = activeStopwatches[key].ElapsedTicks;
            // Ticks are converted with the stopwatch frequency: at 10,000,000 ticks per second,
            // 2,500 ticks is 250 microseconds.
            double microsecondsElapsed = ticksElapsed * 1000f * 1000f / Stopwatch.Frequency;
            timeElapsedTotal[key] = timeElapsedTotal.ContainsKey(key) ? timeElapsedTotal[key] + microsecondsElapsed : microsecondsElapsed;
            timeElapsedMin[key] = timeElapsedMin.ContainsKey(key) ? Math.Min(timeElapsedMin[key], microsecondsElapsed) : microsecondsElapsed;
            timeElapsedMax[key] = timeElapsedMax.ContainsKey(key) ? Math.Max(timeElapsedMax[key], microsecondsElapsed) : microsecondsElapsed;

            // Removing the stopwatch lets the key be started again without a warning.
            activeStopwatches.Remove(key);
        }

        public static void print() {
            if (!ValheimMod.DEV_MODE) {
                return;
            }

            Debug.Log(string.Format("Stopwatch is high resolution: {0}", Stopwatch.IsHighResolution));

            // Every key in the total table also has a count above zero, because stop fills all
            // four tables together.
            foreach (var entry in timeElapsedTotal.Keys) {
                Debug.Log(string.Format("    {0} : Avg {1}, Max {2}, Min {3}",
                    entry,
                    (timeElapsedTotal[entry] / numEvaluations[entry]),
                    timeElapsedMax[entry],
                    timeElapsedMin[entry])
                );
            }
        }

        public static void reset() {
            // Not gated by DEV_MODE; also drops stopwatches still running, so their later stop
            // calls only log a warning.
            numEvaluations = new Dictionary<string, int>();
            timeElapsedTotal = new Dictionary<string, double>();
            timeElapsedMin = new Dictionary<string, double>();
            timeElapsedMax = new Dictionary<string, double>();
            activeStopwatches = new Dictionary<string, Stopwatch>();
        }
    }
}
