/*
 * Draws animated line charts with Unity LineRenderers. OnEnable stores the child camera and the
 * LineRenderer of linePrefab in static fields. Each Line constructor clones that template's
 * GameObject beside it, so OnEnable must run before any Line is built. On every Init, a Line keeps
 * its previous values (or zeros) as start points and starts a UniRx interval that calls Animate.
 * Animate moves the points linearly to the new values over 0.4 s, scales them into a 10 by 10 area
 * and renders the graph camera by hand. Clear disposes every timer and destroys every clone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UniRx;

namespace Ivy
{
    [Singleton]
    public class Graph : MonoBehaviour
    {
        /// <summary>
        /// Static so the nested Line class can reach the template without a Graph reference.
        /// </summary>
        public static LineRenderer lineRenderer;
        /// <summary>
        /// Animate calls Render on this camera after every tick, since the positions change outside
        /// normal frame updates.
        /// </summary>
        public static Camera graphCamera;
        public GameObject linePrefab;
        private void OnEnable()
        {
            graphCamera = GetComponentInChildren<Camera>();
            lineRenderer = linePrefab.GetComponent<LineRenderer>();
            // Removes any lines left over from a previous enable before new ones are added.
            Clear();
        }

        public List<Line> lines = new List<Line>();
        public void Clear()
        {
            foreach (var line in lines)
            {
                // Each Line owns its cloned GameObject and its animation timer, so both end here;
                // the list itself is emptied afterwards.
                line.timer?.Dispose();
                Destroy(line.lineRenderer.gameObject);
            }
            lines.Clear();

        }

        /// <summary>
        /// Only records the line; the Line constructor has already created its object and started
        /// its animation.
        /// </summary>
        public void AddLine(Line line)
        {
            lines.Add(line);
        }

        /// <summary>
        /// Builds three lines of 10 random values in 0..10, each with a random colour whose
        /// channels fall in 0.1..0.8.
        /// </summary>
        public void Test()
        {
            for(int l = 0; l < 3; l++)
            {
                double[] points = new double[10];
                for (int i = 0; i < points.Length; i++)
                {
                    points[i] = UnityEngine.Random.Range(0f, 10f);
                }
                AddLine(new Line($"Test Line {l+1}", new Color(UnityEngine.Random.Range(0.1f, 0.8f), UnityEngine.Random.Range(0.1f, 0.8f), UnityEngine.Random.Range(0.1f, 0.8f), 1f), points));
            }
        }

        /// <summary>
        /// Owns one cloned LineRenderer and the timer that animates it from its previous values to
        /// its current ones.
        /// </summary>
        public class Line
        {
            public LineRenderer lineRenderer;
            public Color color;
            public double[] values;
            protected double[] oldValues;
            protected static float duration = 0.4f;
            protected float startTime;
            public IDisposable timer;
            public double maxY;
            public Line(string name, Color color, double[] values)
            {
                var lineObject = UnityEngine.Object.Instantiate(Graph.lineRenderer.gameObject, Vector3.zero, Quaternion.identity);
                lineObject.transform.name = name;
                // With worldPositionStays false, the clone keeps its local transform under the
                // template's parent.
                lineObject.transform.SetParent(Graph.lineRenderer.transform.parent, false);
                lineObject.SetActive(true);
                this.lineRenderer = lineObject.transform.GetComponent<LineRenderer>();
                this.color = color;
                SetColor(color);
                Init(values);
            }

            public void Init(double[] values)
            {
                // On the first Init, or when the point count changes, there are no matching old
                // points, so the animation starts from zero. Otherwise the current values are
                // copied element by element as the start points.
                if (this.values == null || values.Length != this.values.Length)
                {
                    oldValues = new double[values.Length];
                    for(int i = 0; i < values.Length; i++)
                    {
                        oldValues[i] = 0;
                    }
                }
                else
                {
                    oldValues = new double[this.values.Length];
                    for (int i = 0; i < this.values.Length; i++)
                    {
                        oldValues[i] = this.values[i];
                    }
                }
                this.values = values;
                // Starts at 0, so input that is all zero or negative leaves maxY at 0; Animate
                // then puts every y at 0 instead of dividing by it.
                maxY = 0;
                foreach (var v in values)
                {
                    if (v > maxY)
                    {
                        maxY = v;
                    }
                }
                // Anchors the interpolation time that Animate measures against duration.
                startTime = Time.time;
                // Ticks every 0.05 s; with the 0.4 s duration that gives about 8 frames. Calling
                // Init again first disposes the earlier timer.
                timer?.Dispose();
                timer = Observable.Interval(TimeSpan.FromSeconds(0.05f)).Subscribe(_ => { Animate(); });
            }

            private void SetColor(Color color)
            {
                lineRenderer.startColor = color;
                lineRenderer.endColor = color;
            }
            private void Animate()
            {
                // Once the duration has passed, the timer is stopped, but this tick still draws
                // the exact final positions below.
                if (Time.time - startTime >= duration)
                {
                    timer.Dispose();
                }
                Vector3[] positions = new Vector3[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    if (Time.time - startTime >= duration)
                    {
                        // X spreads points evenly across 0..10 and Y is normalised to 0..10, e.g.
                        // 10 points put index 3 at x = 3.33. A single point sits at x = 0.
                        positions[i] = new Vector3((float)i / System.Math.Max(1, values.Length - 1) * 10f, maxY == 0 ? 0 : (float)(values[i] / maxY) * 10, 0);
                    }
                    else
                    {
                        // Linear interpolation, for example old 2 and new 6 at 0.1 s of 0.4 s
                        // gives 2 + 4 × 0.25 = 3.
                        double val = ((values[i] - oldValues[i]) * (Time.time - startTime) / duration) + oldValues[i];
                        positions[i] = new Vector3((float)i / System.Math.Max(1, values.Length - 1) * 10f, maxY == 0 ? 0 : (float)(val / maxY) * 10, 0);
                    }
                }
                // The count must match the array before SetPositions, or stale points from a
                // longer previous line would remain.
                lineRenderer.positionCount = positions.Length;
                lineRenderer.SetPositions(positions);
                graphCamera.Render();
            }
        }


    }
}
