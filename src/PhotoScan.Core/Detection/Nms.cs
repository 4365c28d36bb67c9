/*
 * Removes duplicate detection boxes with greedy non-maximum suppression. Iou measures how much two
 * boxes overlap. Apply sorts the boxes into a fixed order, best score first, and keeps each box
 * unless a box already kept has the same class and overlaps it beyond the threshold.
 */
namespace PhotoScan.Core.Detection;

/// <summary>
/// Greedy non-maximum suppression, kept pure so it can be tested without either model.
///
/// Suppression is per class: a box only suppresses a lower-scoring box of the same class,
/// so a vehicle wrapping a person keeps both boxes for the decision rules to weigh.
/// </summary>
public static class Nms
{
    /// <summary>
    /// For boxes (0,0,2,2) and (1,1,2,2) the overlap is 1 by 1, so the intersection is 1 and the
    /// union is 4 + 4 - 1 = 7, giving an IoU of about 0.14.
    /// </summary>
    public static float Iou(in RawBox a, in RawBox b)
    {
        float ix = Math.Max(a.X, b.X);
        float iy = Math.Max(a.Y, b.Y);
        float ax = Math.Min(a.X + a.W, b.X + b.W);
        float ay = Math.Min(a.Y + a.H, b.Y + b.H);
        float inter = Math.Max(0, ax - ix) * Math.Max(0, ay - iy);
        float unionArea = a.W * a.H + b.W * b.H - inter;
        // Two zero-area boxes give a union of 0, and returning 0 then avoids dividing by zero.
        return unionArea <= 0 ? 0 : inter / unionArea;
    }

    public static List<RawBox> Apply(IEnumerable<RawBox> boxes, float iouThreshold)
    {
        // Tie-break on everything, or equal scores resolve by input order and the output of
        // the whole application changes between runs.
        var sorted = boxes
            .OrderByDescending(b => b.Score)
            .ThenBy(b => b.ClassId)
            .ThenBy(b => b.X)
            .ThenBy(b => b.Y)
            .ThenBy(b => b.W)
            .ThenBy(b => b.H)
            .ToList();

        var kept = new List<RawBox>();
        foreach (var candidate in sorted)
        {
            bool duplicate = false;
            foreach (var k in kept)
            {
                if (k.ClassId != candidate.ClassId) continue;
                // The comparison is strict, so a box whose IoU exactly equals the threshold is
                // kept.
                if (Iou(k, candidate) > iouThreshold)
                {
                    duplicate = true;
                    break;
                }
            }
            if (!duplicate) kept.Add(candidate);
        }
        return kept;
    }
}
