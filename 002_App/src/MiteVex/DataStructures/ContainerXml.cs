/*
 * Holds the virtual unit grid, the three-level PhysicalUnitInfo reference array and the Trodalness
 * values, keeping the given arrays without copying them.
 */
namespace MiteVex.DataStructures
{
    public class ContainerXml
    {
        public VirtualUnitInfo[][] VuiArray;
        public PhysicalUnitInfo[][][] ReferenceArray;
        public short[] Trodalness;

        public ContainerXml()
        {

        }

        public ContainerXml(VirtualUnitInfo[][] v, PhysicalUnitInfo[][][] referenceArray, short[] trodalness)
        {
            this.VuiArray = v;
            this.ReferenceArray = referenceArray;
            this.Trodalness = trodalness;
        }


    }
}
