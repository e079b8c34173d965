/*
 * Builds exponent and logarithm tables for the binary field of 2^degree elements by repeatedly
 * doubling 1 and reducing by the given polynomial. PairSumCounts multiplies nonzero elements by
 * adding their logarithms from these tables and tallies how often each field value results. Clone
 * copies both tables, so a copy and its source can be changed separately.
 */
using System;

namespace ChannelPanels
{
	internal class GaloisFieldTables : ICloneable
	{
		public GaloisFieldTables(uint degree, uint polynomial)
		{
			this.Degree = degree;
			this.FieldSize = 1u << (int)degree;
			this.Order = (1u << (int)degree) - 1u;
			this.LogTable = new ushort[1 << (int)degree];
			this.ExpTable = new ushort[1 << (int)degree];
			// Setting the degree bit lets the XOR below clear the overflow bit while it reduces by
			// the polynomial.
			polynomial |= this.FieldSize;
			uint element = 1u;
			for (uint exponent = 0u; exponent < this.Order; exponent += 1u)
			{
				this.LogTable[element] = (ushort)exponent;
				this.ExpTable[exponent] = (ushort)element;
				element *= 2u;
				if ((element & this.FieldSize) != 0u)
				{
					element ^= polynomial;
				}
			}
			// Zero has no logarithm, so its slot holds Order instead.
			this.LogTable[0] = (ushort)this.Order;
		}

		protected GaloisFieldTables(GaloisFieldTables other)
		{
			this.ExpTable = (ushort[])other.ExpTable.Clone();
			this.LogTable = (ushort[])other.LogTable.Clone();
			this.Degree = other.Degree;
			this.FieldSize = other.FieldSize;
			this.Order = other.Order;
		}

		public uint[] PairSumCounts
		{
			get
			{
				// Index 0 starts at 0, and each nonzero value starts at 2.
				uint[] counts = new uint[this.FieldSize];
				uint index;
				for (index = 1u; index < this.FieldSize; index += 1u)
				{
					counts[index] = 2u;
				}
				for (uint element = 1u; element < this.FieldSize; element += 1u)
				{
					uint logElement = (uint)this.LogTable[element];
					// Tripling the logarithm modulo Order gives element cubed.
					uint cube = (uint)this.ExpTable[3u * logElement % this.Order];
					counts[cube] += 2u;
					uint other = 1u;
					while (other < element)
					{
						// Multiplies other by element XOR other through their logarithms; with
						// Order 7, logs 5 and 6 sum to 11 and wrap to 4.
						uint logProduct = (uint)this.LogTable[other] + (uint)this.LogTable[element ^ other];
						if (logProduct >= this.Order)
						{
							logProduct -= this.Order;
						}
						index = (cube ^ (uint)this.ExpTable[logProduct]);
						counts[index] += 1u;
						other += 1u;
					}
					// Skipping other equal to element keeps element XOR other nonzero, so its
					// logarithm lookup stays valid.
					other = element + 1u;
					while (other < this.FieldSize)
					{
						uint logProduct = (uint)this.LogTable[other] + (uint)this.LogTable[element ^ other];
						if (logProduct >= this.Order)
						{
							logProduct -= this.Order;
						}
						index = (cube ^ (uint)this.ExpTable[logProduct]);
						counts[index] += 1u;
						other += 1u;
					}
				}
				return counts;
			}
		}

		public object Clone()
		{
			return new GaloisFieldTables(this);
		}

		public ushort[] ExpTable;

		public ushort[] LogTable;

		public uint Degree;

		public uint FieldSize;

		public uint Order;
	}
}
