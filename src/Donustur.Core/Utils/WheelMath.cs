/*
 * Maps pointer positions to segments of a circular menu and gives the angles and points used to
 * place them. Segment 0 is at the top, and indices rise clockwise when y grows downward.
 */
using System;

namespace Donustur.Core.Math;

public readonly record struct WheelPoint(double X, double Y);

public static class WheelMath
{
    public static int GetSegmentIndex(
        double centerX,
        double centerY,
        double mouseX,
        double mouseY,
        int totalSegments,
        double deadZoneRadius = 42.0,
        double outerRadius = 175.0)
    {
        if (totalSegments <= 0)
        {
            return -1;
        }

        var dx = mouseX - centerX;
        var dy = mouseY - centerY;
        var distance = System.Math.Sqrt(dx * dx + dy * dy);

        // Points inside the dead zone or beyond the outer ring select nothing (-1).
        if (distance < deadZoneRadius || distance > outerRadius)
        {
            return -1;
        }

        var angle = System.Math.Atan2(dy, dx) * (180.0 / System.Math.PI);
        if (angle < 0)
        {
            angle += 360.0;
        }

        // Adding 90 puts straight up at 0, and the half-segment offset centres each segment on its
        // center angle. With 4 segments, dx 0 and dy -100 give angle 270, shifted 0 and index 0.
        // dx 100 and dy 0 give (90 + 45) / 90, so index 1.
        var shifted = (angle + 90.0) % 360.0;
        var segmentSize = 360.0 / totalSegments;
        var index = (int)((shifted + segmentSize / 2.0) % 360.0 / segmentSize);
        if (index < 0)
        {
            index = 0;
        }

        if (index >= totalSegments)
        {
            index = totalSegments - 1;
        }

        return index;
    }

    public static double GetSegmentCenterAngle(int segmentIndex, int totalSegments)
    {
        if (totalSegments <= 0)
        {
            return 0;
        }

        var segmentSize = 360.0 / totalSegments;
        // Matches GetSegmentIndex: index 0 is -90 degrees (up), and index 1 of 4 is 0 degrees.
        return -90.0 + segmentIndex * segmentSize;
    }

    public static WheelPoint GetPointOnCircle(double centerX, double centerY, double radius, double angleInDegrees)
    {
        var radians = angleInDegrees * (System.Math.PI / 180.0);
        var x = centerX + radius * System.Math.Cos(radians);
        var y = centerY + radius * System.Math.Sin(radians);
        return new WheelPoint(x, y);
    }
}
