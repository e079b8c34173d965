namespace App
{
	partial class ChannelHub
	{
		/// <summary>A channel's reference was set (the NI board's name for ApplyReference).</summary>
		public static void NotifyReferenceChanged(int box, int channel) { ApplyReference(box, channel); }
	}
}
