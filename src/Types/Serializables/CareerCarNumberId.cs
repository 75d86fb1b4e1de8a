/*
 * Identifies a career car number. Equality and hashing use the number alone, so the hash code of
 * 24 is 24.
 */
using System;

namespace DORNEMEX.Types.Serializables
{
    [Serializable]
    public struct CareerCarNumberId : IEquatable<CareerCarNumberId>
    {
        public int number;

        public CareerCarNumberId(int car_number)
        {
            number = car_number;
        }

        public bool Equals(CareerCarNumberId other)
        {
            return number == other.number;
        }

        public override bool Equals(object obj)
        {
            // Null or an object of any other type gives false.
            return obj is CareerCarNumberId && Equals((CareerCarNumberId)obj);
        }

        public override int GetHashCode()
        {
            return number;
        }
    }
}
