/*
 * Turns a discovery outcome into a Spanish hint shown when no device was found: NoNetwork and
 * PortBusy have their own text, and any other outcome gets the generic no-reply message.
 */
using Lorvodor.Core.Telemetry;

namespace Lorvodor.Capture;

// One hint per reason the search found no PlayStation.
public static class DiscoveryText
{
    public static string NotFound(DiscoveryOutcome outcome) => outcome switch
    {
        DiscoveryOutcome.NoNetwork => "Este dispositivo no está en una red Wi-Fi. Conéctalo a la misma red que la PlayStation.",
        DiscoveryOutcome.PortBusy => "Otra app está usando el puerto de GT7 (33740). Ciérrala y vuelve a buscar.",
        _ => "No respondió ninguna PlayStation. ¿Está encendida, con GT7 abierto y en la misma red Wi-Fi?",
    };
}
