/*
 * Holds the thresholds and decisions for the tag model. JudgeVehicle names a vehicle from its five
 * class scores. Decide turns one detected box, together with a vehicle verdict when one was made,
 * into a result, or drops the box. Decide checks the score band before the class, so an uncertain
 * box becomes Other whatever its class.
 */
namespace PhotoScan.Core.Detection;

/// <summary>
/// The decision logic of the <c>tag</c> model, and nothing else. Split out so it can be
/// exercised without the model.
/// </summary>
public static class TagRules
{
    /// <summary>
    /// Store this beside the results.
    /// </summary>
    public const int Version = 3;

    /// <summary>Drawn without a note: what the detector calls confident.</summary>
    public const float ConfidentScore = 0.5f;

    /// <summary>
    /// Below this nothing is reported at all.
    /// </summary>
    public const float UncertainScore = 0.2f;

    /// <summary>Overlap above which two boxes count as the same object.</summary>
    public const float NmsIou = 0.45f;

    /// <summary>
    /// The best vehicle class must reach this to name the vehicle; below it the crop
    /// stays a plain "vehicle".
    /// </summary>
    public const float TruckScore = 0.25f;

    /// <summary>
    /// Context added around a vehicle box on each side before it is classified, as a
    /// fraction of the box size.
    /// </summary>
    public const float VehicleCropPadding = 0.5f;

    /// <summary>
    /// A weak region is kept with this note rather than drawn as if the detector were
    /// sure of it.
    /// </summary>
    public const string UncertainNote = "uncertain: check";

    /// <summary>Picks the vehicle kind with the highest score.</summary>
    public static VehicleVerdict JudgeVehicle(VehicleScores s)
    {
        // OrderByDescending is stable, so on a tie the kind listed first wins, bicycle before car
        // and so on.
        var ranked = new[]
        {
            (label: "bicycle", v: s.Bicycle),
            (label: "car", v: s.Car),
            (label: "motorcycle", v: s.Motorcycle),
            (label: "bus", v: s.Bus),
            (label: "truck", v: s.Truck),
        }.OrderByDescending(k => k.v).First();

        // Example: truck 0.2 and car 0.1 give a plain vehicle at 0.2 with IsTruck false; bus 0.6
        // and truck 0.55 give bus.
        if (ranked.v < TruckScore) return new VehicleVerdict(false, "vehicle", ranked.v);
        return new VehicleVerdict(ranked.label == "truck", ranked.label, ranked.v);
    }

    public static DetectionResult? Decide(RawBox box, VehicleVerdict? vehicle)
    {
        // Score bands: below 0.2 nothing is returned; from 0.2 up to just under 0.5 the box
        // becomes Other with the check note, even when it is a person; at 0.5 or more it is sorted
        // by class.
        if (box.Score < UncertainScore) return null;

        var category = MdClass.Name(box.ClassId);
        if (box.Score < ConfidentScore)
            return new DetectionResult("Other", category, box.Score,
                box.X, box.Y, box.W, box.H, UncertainNote);

        if (box.ClassId == MdClass.Animal)
            return new DetectionResult(
                "Animal", category,
                box.Score, box.X, box.Y, box.W, box.H);

        // A confident vehicle with a truck verdict becomes Truck; any other verdict keeps its own
        // label, such as car, under Other.
        return box.ClassId switch
        {
            MdClass.Person => new DetectionResult("Person", category, box.Score, box.X, box.Y, box.W, box.H),
            // No vehicle verdict means the classifier never ran: a confident vehicle
            // with no verdict is not shown as Truck.
            MdClass.Vehicle when vehicle?.IsTruck == true
                => new DetectionResult("Truck", vehicle.Label, box.Score, box.X, box.Y, box.W, box.H),
            MdClass.Vehicle => new DetectionResult("Other", vehicle?.Label ?? "vehicle", box.Score, box.X, box.Y, box.W, box.H),
            _ => new DetectionResult("Other", category, box.Score, box.X, box.Y, box.W, box.H),
        };
    }
}
