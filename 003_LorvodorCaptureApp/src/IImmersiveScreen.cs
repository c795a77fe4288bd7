/*
 * Full-screen mode hook; the defaults report no corner rounding and unbounded edge distances.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Lorvodor.Capture.App;

public interface IImmersiveScreen
{
    void Enter(Action leave);

    void Exit();

    double ScreenCornerRadius => 0;

    Thickness EdgeDistances(VisualElement element) => new(double.PositiveInfinity);
}
