/*
 * Keeps a boolean in an int field and reads, writes and flips it only through Interlocked calls,
 * so threads can share one flag without a lock. Callers read or set it through BoolValue.
 * SwitchToTrueIfFalse and SwitchToFalseIfTrue claim or release the flag in one atomic step, so of
 * several racing callers only one gets true. Every equality operator and Equals throws, so
 * comparisons must go through BoolValue.
 */
using System;
using System.Threading;

namespace HeadExtension.Core
{
#pragma warning restore CS0659 // Type overrides Object.Equals(object o) but does not override Object.GetHashCode()
    // may lead "equals" operator to fail when it's used on ThreadSafeFlag instance that points to the same value
    // that another instance points

    public sealed class ThreadSafeFlag
    {
        /// <summary>
        /// Interlocked has no bool overloads, so true is stored as 1 and false as 0 in an int.
        /// </summary>
        const int TrueValue = 1;
        const int FalseValue = 0;
        int _backingValue = FalseValue;

        /// <summary>
        /// Being const lets the same text serve both as an Obsolete attribute argument and as the
        /// exception message.
        /// </summary>
        const string _warningMessage = "Use explicit BoolValue property";

        public bool BoolValue
        {
            // Compare-and-swap of false with false never changes the value, so this works as an atomic
            // read of the current value.
            get => Interlocked.CompareExchange(ref _backingValue, FalseValue, FalseValue) != FalseValue;
            set
            {
                if (value)
                    Interlocked.Exchange(ref _backingValue, TrueValue);
                else
                    Interlocked.Exchange(ref _backingValue, FalseValue);
            }
        }

        public ThreadSafeFlag(bool startValue = false)
        {
            if (startValue)
                Interlocked.Exchange(ref _backingValue, TrueValue);
            else
                Interlocked.Exchange(ref _backingValue, FalseValue);
        }

        /// <summary>
        /// Obsolete makes any use a compile-time warning, and the throw stops it at run time if the
        /// warning is ignored.
        /// </summary>
        [Obsolete(_warningMessage)]
        public static bool operator ==(ThreadSafeFlag bool1, ThreadSafeFlag bool2)
        {
            throw new NotImplementedException(_warningMessage);
        }

        [Obsolete(_warningMessage)]
        public static bool operator !=(ThreadSafeFlag bool1, ThreadSafeFlag bool2)
        {
            throw new NotImplementedException(_warningMessage);
        }

        [Obsolete(_warningMessage)]
        public static bool operator ==(ThreadSafeFlag bool1, bool bool2)
        {
            throw new NotImplementedException(_warningMessage);
        }

        [Obsolete(_warningMessage)]
        public static bool operator ==(bool bool1, ThreadSafeFlag bool2)
        {
            throw new NotImplementedException(_warningMessage);
        }

        [Obsolete(_warningMessage)]
        public static bool operator !=(ThreadSafeFlag bool1, bool bool2)
        {
            throw new NotImplementedException(_warningMessage);
        }

        [Obsolete(_warningMessage)]
        public static bool operator !=(bool bool1, ThreadSafeFlag bool2)
        {
            throw new NotImplementedException(_warningMessage);
        }

        /// <summary>
        /// Writes 0 only if the value is 1 at that instant; CompareExchange returns the prior
        /// value, so true means this call did the switch. With two threads on a flag at 1, the
        /// first sees 1 and returns true, and the second sees 0 and returns false.
        /// </summary>
        public bool SwitchToFalseIfTrue()
        {
            return Interlocked.CompareExchange(ref _backingValue,
                                               FalseValue,
                                               TrueValue) == TrueValue;
        }

        /// <summary>
        /// Mirror of SwitchToFalseIfTrue: true only for the caller that actually moved the value
        /// from 0 to 1.
        /// </summary>
        public bool SwitchToTrueIfFalse()
        {
            return Interlocked.CompareExchange(ref _backingValue,
                                               TrueValue,
                                               FalseValue) == FalseValue;
        }

        /// <summary>
        /// Gives "True" or "False" from an atomic read.
        /// </summary>
        public override string ToString() => BoolValue.ToString();

        [Obsolete(_warningMessage)]
        public override bool Equals(object obj)
        {
            throw new NotImplementedException(_warningMessage);
        }
    }
}
