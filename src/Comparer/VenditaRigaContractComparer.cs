/*
 * Compares sale rows by row number alone, so two rows with the same NumeroRiga are equal whatever
 * their content, and null equals only null. The row number itself serves as the hash.
 */
using System.Collections.Generic;
using TelnoVex.R1Engine.Common.Contracts;

namespace TelnoVex.R1Engine.PRM.Application.Comparer
{
	internal class VenditaRigaContractComparer : IEqualityComparer<VenditaRigaContract>
	{
		public bool Equals(VenditaRigaContract? x, VenditaRigaContract? y)
		{
			if (ReferenceEquals(x, y)) return true;
			if (x is null && y is null) return true;
			if (x is null || y is null) return false;

			if (x.NumeroRiga.Equals(y.NumeroRiga))
				return true;
			else
				return false;
		}

		public int GetHashCode(VenditaRigaContract obj)
		{
			return obj.NumeroRiga;
		}
	}

}
