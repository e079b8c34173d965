/*
 * Reads Neuralynx-format data through a binary reader br, which is inherited rather than declared
 * here, and fills the per-channel spike headers declared in the base classes. HasHeader and
 * ReadSpikeChannelHeader both advance br, so they must be called in the file's byte order.
 * NlxFileType picks the record type from the filename alone.
 */
using System;
using System.Windows.Forms;

namespace ClassLibraryShared
{
    public class DataFilesNeuralynx : DataStructuresNeuralynx
    {
        #region Type for internal use
        private enum FileType : int         // Nlx file types
        {
            Err = 0x0,
            SE = 0x1,
            ST = 0x2,
            TS = 0x3,
            TT = 0x4,
            CSC = 0x5,
            Event = 0x6,
            Video = 0x7,
            Dat = 0x8,
        };
        #endregion

        #region Constructors
        public DataFilesNeuralynx(RichTextBox rtbDataText)
        {
            rtbData = rtbDataText;
        }
        #endregion
        #region Helpers
        private bool HasHeader()
        {
            // Consumes 18 characters from br even when they don't match, so a false result leaves
            // the reader past the start of the file.
            string hdrsubstring = FileBase.ReadString(br, 18);

            if (hdrsubstring == "######## Neuralynx")
                return true;

            return false;
        }
        private int NlxFileType(out FileType fileType, string filename)
        {
            FileType ftype;
            string fname = filename.ToLower();

            ftype = FileType.Err;
            // Suffixes are matched after lowercasing and without the dot, so "Tetrode1.NTT" yields
            // TT. The seven suffixes differ, so at most one assignment fires, and Dat is never
            // produced.
            if (fname.EndsWith("ntt")) ftype = FileType.TT;
            if (fname.EndsWith("nst")) ftype = FileType.ST;
            if (fname.EndsWith("nse")) ftype = FileType.SE;
            if (fname.EndsWith("nts")) ftype = FileType.TS;
            if (fname.EndsWith("ncs")) ftype = FileType.CSC;
            if (fname.EndsWith("nev")) ftype = FileType.Event;
            if (fname.EndsWith("nvt")) ftype = FileType.Video;

            // Returns 0 with the type on success, or -1 with Err for any unrecognised name.
            if (ftype != FileType.Err)
            {
                fileType = ftype;
                return 0;
            }
            else
            {
                fileType = FileType.Err;
                return -1;
            }
        }
        public void ReadSpikeChannelHeader(int chan)
        {
            DataStructuresBase.SpikeChanHeader sph = SpikeHeaderArray[chan];

            sph.Name = "Chan" + chan;
            sph.SigName = "";
            sph.ChannelID = chan;
            // Values are read in fixed on-disk order: eight Int32, 5×64 Int16 templates, five
            // Int32 fits, the sort width, 5×2×4 Int16 boxes, then SortBeg. Reordering any read
            // shifts every later value.
            sph.WFRate = br.ReadInt32();
            sph.Sig = br.ReadInt32(); ;
            sph.RefID = br.ReadInt32();
            sph.ChannelSpecificGain = br.ReadInt32(); ;
            sph.Filter = br.ReadInt32();
            sph.Threshold = br.ReadInt32();
            sph.Method = br.ReadInt32();
            sph.NUnitTypes = br.ReadInt32();
            for (int j = 0; j < 5; ++j)
                for (int i = 0; i < 64; ++i)
                    sph.PLX_Template[j, i] = br.ReadInt16();
            for (int j = 0; j < 5; ++j)
                sph.PLX_Fit[j] = br.ReadInt32();
            sph.SortWidth = br.ReadInt32();
            for (int j = 0; j < 5; ++j)
                for (int i = 0; i < 2; ++i)
                    for (int k = 0; k < 4; ++k)
                        sph.PLX_Boxes[j, i, k] = br.ReadInt16();
            sph.SortBeg = br.ReadInt32();
            // Skips two trailing text blocks of 128 and 44 characters, which moves br past this
            // channel header.
            FileBase.ReadString(br, 128);
            FileBase.ReadString(br, 44);
        }
        #endregion
    }
}
