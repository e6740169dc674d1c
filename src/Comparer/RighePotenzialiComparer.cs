/*
 * Compares sale rows by price alone: two rows are equal when both list price and unit price match,
 * whatever their row number or article, and null equals only null. The hash XORs the two price
 * hashes, so equal rows always hash alike.
 */
using System.Collections.Generic;
using TelnoVex.R1Engine.Common.Contracts;

namespace TelnoVex.R1Engine.PRM.Application.Comparer
{
	internal class RighePotenzialiComparer : IEqualityComparer<VenditaRigaContract>
	{
		public bool Equals(VenditaRigaContract? x, VenditaRigaContract? y)
		{
			if (ReferenceEquals(x, y)) return true;
			if (x is null && y is null) return true;
			if (x is null || y is null) return false;

			if (x.PrezzoListino.Equals(y.PrezzoListino) &&
				x.PrezzoUnitario.Equals(y.PrezzoUnitario))
				return true;
			else
				return false;
		}

		public int GetHashCode(VenditaRigaContract obj)
		{
			var hashPrezzoListino = obj.PrezzoListino.GetHashCode();
			var hashPrezzoUnit = obj.PrezzoUnitario.GetHashCode();
			return hashPrezzoListino ^ hashPrezzoUnit;
		}
	}

}
