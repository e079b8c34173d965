/*
 * Interface exposing one read-write decimal property for the display's Y zoom.
 */
using System.Windows.Forms;

namespace MiteVex
{
    public interface ControlGenericGraphGridBase
    {
        decimal CurrentDisplayYZoomBitsValue { get; set; }
    }
}
