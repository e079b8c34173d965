/*
 * Contract for laying out a counted array of panels in a viewer, with reset and resize.
 */
namespace App
{
    interface IPanelLayout
    {
        void ApplyLayout(PageViewer viewer, ClassLibraryShared.SizeablePanel[] panels, int count);
        void Reset();
        void Resize(int width, int height);
    }
}
