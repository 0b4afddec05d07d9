/*
 * Names the scopes a menu binding can belong to.
 */
namespace LibertyHand
{
    internal enum MenuBindingScope
    {
        Global,
        Hand,
        Freecam
    }
}
