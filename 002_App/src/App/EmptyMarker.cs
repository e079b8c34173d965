/*
 * Declares an internal class that has only a public parameterless constructor.
 */
namespace App
{
    class EmptyMarker
    {
        public EmptyMarker() { }
    }
}
