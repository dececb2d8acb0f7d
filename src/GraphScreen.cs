/*
 * Shows a single data series on the Graph with axis labels. Add builds five x labels: fixed hour
 * marks for Hours, or dates counted from startDate for Days. It reuses the Graph's first line
 * through Init, so the chart animates from the old values, or creates that line when none exists.
 * Y labels 0, half of max and max come from the line's maxY.
 */
using System;
using TMPro;
using UnityEngine;


namespace Ivy
{
    [Singleton]
    public class GraphScreen : Screen
    {
        [Singleton]
        public Graph graph;

        public Color[] colors = { Color.blue, Color.red, Color.green };

        public TextMeshProUGUI[] textX;
        public TextMeshProUGUI[] textY;
        public enum GraphType
        {
            Hours,
            Days
        }
        public GraphType graphType = GraphType.Days;
        public DateTime startDate;

        public void Init()
        {
            
        }

        public void Add(double[] points, GraphType graphType, DateTime startDate = default)
        {
            this.graphType = graphType;
            this.startDate = startDate;
            string[] xLabels = new string[5];
            if (graphType == GraphType.Hours)
            {
                xLabels[0] = "0:00";
                xLabels[1] = "6:00";
                xLabels[2] = "12:00";
                xLabels[3] = "18:00";
                xLabels[4] = "";
            }
            else
            {
                // An even count labels only the first and last day. An odd count also labels the
                // middle day, for example 7 points give the start day, start + 3 and start + 6.
                if (points.Length % 2 == 0)
                {
                    xLabels[0] = startDate.ToString("dd-MM");
                    xLabels[4] = startDate.AddDays(points.Length - 1).ToString("dd-MM");
                    xLabels[1] = xLabels[2] = xLabels[3] = "";
                }
                else
                {
                    xLabels[0] = startDate.ToString("dd-MM");
                    xLabels[2] = startDate.AddDays((points.Length-1) / 2).ToString("dd-MM");
                    xLabels[4] = startDate.AddDays(points.Length - 1).ToString("dd-MM");
                    xLabels[1] = xLabels[3] = "";
                }
            }

            Graph.Line line = null;
            if(graph.lines.Count == 0)
            { 
                // Count is 0 in this branch, so the new line always gets colors[0].
                line = new Graph.Line("newLIne", colors[graph.lines.Count], points);
                graph.AddLine(line);
            }
            else
            {
                line = graph.lines[0];
                line.Init(points);
            }
            
            // Formatted with "0", so values are rounded, for example maxY 7.6 gives "0", "4" and
            // "8".
            string[] yLabels = { "0", (line.maxY * 0.5f).ToString("0"), line.maxY.ToString("0")};
            AddLabels(xLabels, yLabels);
        }

        protected void AddLabels(string[] xLabels, string[] yLabels)
        {
            // Labels are indexed by the text arrays' lengths, so textX may hold at most 5 entries
            // and textY at most 3.
            for (int i = 0; i < textX.Length; i++)
            {
                textX[i].text = xLabels[i];
            }
            for (int i = 0; i < textY.Length; i++)
            {
                textY[i].text = yLabels[i];
            }
        }
    }
}
