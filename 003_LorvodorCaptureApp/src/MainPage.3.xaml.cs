using Lorvodor.Capture;

namespace Lorvodor.Capture.App;

public partial class MainPage : ContentPage
{
}
