namespace LibertyHand
{
    internal enum MenuBindingScope
    {
        Global,
        Hand,
        Freecam
    }

    internal enum HandMenuHitKind
    {
        None,
        Row,
        Tab,
        Close
    }
}
