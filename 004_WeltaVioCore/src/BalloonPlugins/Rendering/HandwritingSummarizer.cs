/*
 * Walks every point of every stroke once to build a HandwritingGeometry: counts, the bounding box,
 * the width range, whether any width is positive, and whether all points share one position.
 * HandwritingClassifier and HandwritingRenderer both call Summarize and branch on the result, and
 * the renderer uses the static per-stroke coincidence test to choose which strokes to draw as
 * dots.
 */
using WeltaVio.Core.BalloonPlugins.Handwriting;

namespace WeltaVio.Core.BalloonPlugins.Rendering;

internal sealed class HandwritingSummarizer
{
    internal HandwritingGeometry Summarize(HandwritingDecoded decoded)
    {
        // Sentinels start inverted so the first point replaces all of them; they are swapped for 0
        // at the end when no point was seen.
        int minX = int.MaxValue;
        int maxX = int.MinValue;
        int minY = int.MaxValue;
        int maxY = int.MinValue;
        int minWidth = int.MaxValue;
        int maxWidth = int.MinValue;
        int totalPoints = 0;
        bool hasPositiveWidth = false;
        int? firstX = null;
        int? firstY = null;
        // Starts true and is cleared by any point that differs from the very first point seen,
        // across stroke boundaries.
        bool allCoincident = true;

        foreach (HandwritingStroke stroke in decoded.Strokes)
        {
            foreach (HandwritingPoint point in stroke.Points)
            {
                totalPoints++;

                if (point.X < minX)
                {
                    minX = point.X;
                }

                if (point.X > maxX)
                {
                    maxX = point.X;
                }

                if (point.Y < minY)
                {
                    minY = point.Y;
                }

                if (point.Y > maxY)
                {
                    maxY = point.Y;
                }

                if (point.Width < minWidth)
                {
                    minWidth = point.Width;
                }

                if (point.Width > maxWidth)
                {
                    maxWidth = point.Width;
                }

                if (point.Width > 0)
                {
                    hasPositiveWidth = true;
                }

                // firstY is set together with firstX, so the null-forgiving read of firstY holds
                // once firstX has a value.
                if (firstX is null)
                {
                    firstX = point.X;
                    firstY = point.Y;
                }
                else if (point.X != firstX.Value || point.Y != firstY!.Value)
                {
                    allCoincident = false;
                }
            }
        }

        bool hasAnyPoint = totalPoints > 0;

        // StrokeCount counts strokes including those with no points, so it can be above 0 while
        // TotalPointCount is 0. AllPointsCoincident is forced false when there are no points.
        return new HandwritingGeometry
        {
            StrokeCount = decoded.Strokes.Count,
            TotalPointCount = totalPoints,
            HasAnyPoint = hasAnyPoint,
            HasPositiveWidth = hasPositiveWidth,
            AllPointsCoincident = hasAnyPoint && allCoincident,
            MinX = hasAnyPoint ? minX : 0,
            MaxX = hasAnyPoint ? maxX : 0,
            MinY = hasAnyPoint ? minY : 0,
            MaxY = hasAnyPoint ? maxY : 0,
            MinWidth = hasAnyPoint ? minWidth : 0,
            MaxWidth = hasAnyPoint ? maxWidth : 0,
        };
    }

    internal static bool AllStrokePointsCoincident(HandwritingStroke stroke)
    {
        // A stroke with zero or one point counts as coincident; the renderer skips empty strokes
        // and tests Count == 1 before calling this.
        if (stroke.Points.Count <= 1)
        {
            return true;
        }

        HandwritingPoint first = stroke.Points[0];
        for (int i = 1; i < stroke.Points.Count; i++)
        {
            HandwritingPoint p = stroke.Points[i];
            if (p.X != first.X || p.Y != first.Y)
            {
                return false;
            }
        }

        return true;
    }
}
