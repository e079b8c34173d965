namespace App
{
	/// <summary>DAQ device families; the licence enables each by its index.</summary>
	public enum DaqFamily
	{
		NationalInstruments = 0,
		Jaga = 1,
	}
}
