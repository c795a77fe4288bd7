namespace Lorvodor.Capture.App;

/// <summary>
/// Los colores de un botón con el puntero encima y al pulsarlo. Los de reposo son los que el
/// botón tiene cuando se llama a <see cref="Rebase"/>; se vuelve a ellos al salir el puntero.
/// </summary>
public static class Hover
{
    private static readonly BindableProperty BackgroundProperty = Attached<Color>("Background");
    private static readonly BindableProperty PressedBackgroundProperty = Attached<Color>("PressedBackground");
    private static readonly BindableProperty TextProperty = Attached<Color>("Text");
    private static readonly BindableProperty BorderProperty = Attached<Color>("Border");
    private static readonly BindableProperty RestProperty = Attached<(Color Background, Color Text, Color Border)?>("Rest");
    private static readonly BindableProperty OverProperty = Attached<bool>("Over");

    private static BindableProperty Attached<T>(string name) =>
        BindableProperty.CreateAttached(name, typeof(T), typeof(Hover), default(T));

    public static void SetBackground(Button button, Color color) => button.SetValue(BackgroundProperty, color);
    public static void SetPressedBackground(Button button, Color color) => button.SetValue(PressedBackgroundProperty, color);
    public static void SetText(Button button, Color color) => button.SetValue(TextProperty, color);
    public static void SetBorder(Button button, Color color) => button.SetValue(BorderProperty, color);

    /// <summary>
    /// Takes the button's current colours as its resting ones, and the first time hooks the
    /// pointer and the press to the hover colours set above.
    /// </summary>
    public static void Rebase(Button button)
    {
        var hooked = button.GetValue(RestProperty) is not null;
        button.SetValue(RestProperty, ((Color, Color, Color)?)(button.BackgroundColor, button.TextColor, button.BorderColor));
        if (hooked) return;

        var pointer = new PointerGestureRecognizer();
        pointer.PointerEntered += (_, _) => Show(button, over: true, pressed: false);
        pointer.PointerExited += (_, _) => Show(button, over: false, pressed: false);
        button.GestureRecognizers.Add(pointer);
        button.Pressed += (_, _) => Show(button, (bool)button.GetValue(OverProperty), pressed: true);
        button.Released += (_, _) => Show(button, (bool)button.GetValue(OverProperty), pressed: false);
    }

    private static void Show(Button button, bool over, bool pressed)
    {
        button.SetValue(OverProperty, over);
        if (button.GetValue(RestProperty) is not ValueTuple<Color, Color, Color> rest) return;
        var active = over || pressed;
        button.BackgroundColor = pressed ? (Color?)button.GetValue(PressedBackgroundProperty) ?? rest.Item1
            : over ? (Color?)button.GetValue(BackgroundProperty) ?? rest.Item1 : rest.Item1;
        button.TextColor = active ? (Color?)button.GetValue(TextProperty) ?? rest.Item2 : rest.Item2;
        button.BorderColor = active ? (Color?)button.GetValue(BorderProperty) ?? rest.Item3 : rest.Item3;
    }
}
