/*
 * Runs actions on a later frame than the one that queued them. A hidden component is created at
 * load and kept across scene loads. Each Update it first runs the main-thread scheduler's pending
 * tasks, then drains the static queue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class NextFrameHelper : MonoBehaviour
{
    private struct Job
    {
        public int frame;
        public Action action;
    }

    private static readonly Queue<Job> queue = new Queue<Job>();

    [RuntimeInitializeOnLoadMethod]
    static void Initialize()
    {
        var go = new GameObject { hideFlags = HideFlags.HideAndDontSave };
        go.AddComponent<NextFrameHelper>();
        DontDestroyOnLoad(go);
    }

    public static void Enqueue(Action action)
    {
        // Each job is stamped with the frame it was queued in, so Update can hold back jobs queued
        // during the current frame.
        queue.Enqueue(new Job { frame = Time.frameCount, action = action });
    }

    private void Update()
    {
        ((UnityTaskScheduler)AsyncTools.MainThreadScheduler).ExecutePendingTasks();

        var frame = Time.frameCount;
        while (queue.Count > 0)
        {
            var job = queue.Peek();
            // Jobs are queued in frame order, so the first current-frame job means every later one
            // is current too. Jobs queued by actions run inside this loop also stop here and run
            // next frame.
            if (job.frame == frame) break;

            queue.Dequeue();
            job.action();
        }
    }
}
