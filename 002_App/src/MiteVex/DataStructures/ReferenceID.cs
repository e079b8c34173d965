/*
 * Eight reference identifiers, valued 0 to 7, plus two aliases.
 */
using System.Windows.Forms;
using MiteVex.DataStructures;

namespace MiteVex.DataStructures
{
    public enum ReferenceID
    {
        CrossPoint1,
        CrossPoint2,
        CrossPoint3,
        CrossPoint4,
        CrossPoint5,
        CrossPoint6,
        AnimalGround,
        DedicatedReferenceWire,
        /// <summary>
        /// Equals 6, the count of CrossPoint members before AnimalGround.
        /// </summary>
        NumUserConfigurableHardwareReferences = AnimalGround,
        MaxArrayIndex = DedicatedReferenceWire
    }
}
