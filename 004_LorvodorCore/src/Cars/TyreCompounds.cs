using System.Collections.Generic;

namespace Lorvodor.Core.Cars;

//  The codes behind the in-game tyre-compound dropdown.  Each code is a family — C / S / R, the street,
//  sport and race compounds — then a rank, H / M / S, from hard to soft, with IM, W and D
//  the intermediate, wet and dirt (off-road) compounds.
public static class TyreCompounds
{
    /// <summary>
    /// The cast works because Dictionary's KeyCollection implements IReadOnlyCollection; Names must
    /// stay a Dictionary for it to hold.
    /// </summary>
    public static IReadOnlyCollection<string> Codes => (IReadOnlyCollection<string>)Names.Keys;

    /// <summary>
    /// The display names are Spanish, while the code keys are what the game reports.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>
    {
        ["CH"] = "Regular duros",
        ["CM"] = "Regular medios",
        ["CS"] = "Regular blandos",
        ["SH"] = "Deportivo duros",
        ["SM"] = "Deportivo medios",
        ["SS"] = "Deportivo blandos",
        ["RH"] = "Carrera duros",
        ["RM"] = "Carrera medios",
        ["RS"] = "Carrera blandos",
        ["IM"] = "Intermedio",
        ["W"]  = "Lluvia",
        ["D"]  = "Tierra",
    };
}
