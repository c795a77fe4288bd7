/*
 * Indexes a car list and a maker list into dictionaries once, at construction, so each lookup by
 * car code is one dictionary probe that yields null for an unknown code.
 */
namespace Lorvodor.Core.Cars;

/// <summary>Resolves telemetry <c>CarCode</c> values and game numbers into the car's name and dimensions.</summary>
public sealed class CarCatalog
{
    private readonly IReadOnlyDictionary<int, KnownCar> _byId;
    private readonly IReadOnlyDictionary<int, string> _makerNames;

    public CarCatalog(IReadOnlyList<KnownCar> cars, IReadOnlyList<KnownMaker> makers)
    {
        // ToDictionary throws on a duplicate Id, so each list must hold unique ids.
        _byId = cars.ToDictionary(c => c.Id);
        _makerNames = makers.ToDictionary(m => m.Id, m => m.Name);
    }

    public static CarCatalog CreateWithEmbeddedData()
        => new(KnownCarLoader.LoadEmbedded(), KnownMakerLoader.LoadEmbedded());

    public string? GetName(int carCode)
        => _byId.TryGetValue(carCode, out var c) ? c.Name : null;

    public CarDimensions? GetDimensions(int carCode)
        => _byId.TryGetValue(carCode, out var c) ? c.Dimensions : null;

    /// <summary>Body style.</summary>
    public string? GetBody(int carCode)
        => _byId.TryGetValue(carCode, out var c) ? c.Body : null;

    /// <summary>
    /// Null also when the car is known but its MakerId has no maker entry.
    /// </summary>
    public string? GetMakerName(int carCode)
        => _byId.TryGetValue(carCode, out var c) && _makerNames.TryGetValue(c.MakerId, out var name) ? name : null;
}
