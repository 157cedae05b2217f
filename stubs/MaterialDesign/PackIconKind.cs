// Stand-in for MaterialDesignThemes.Wpf.PackIconKind: only the icon names that Brimeto.AuthAPI uses.
namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Holds only these names, not MaterialDesign's full icon set.
    /// </summary>
    public enum PackIconKind
    {
        ExclamationCircleOutline,
        CircleOutline,
        Counter,
        Number4Circle,
        Number5Circle,
        Number6Circle,
        Number7Circle,
        Number8Circle,
        Number9Circle,
        Flash,
        InfinityCircle,
        TimerSand,
        TimerSandEmpty,
        CircleSlice1,
        CircleSlice2,
        CircleSlice3,
        CircleSlice4,
        CircleSlice5,
        CircleSlice6,
        CircleSlice7,
        HelpCircleOutline,
        LifebuoyCircle,
        DocTextOutline,
    }
}
