// Stand-in for the host framework's optional value (LANNOLOR.Services): only the members the provider calls.
using System;

namespace LANNOLOR.Services
{
    public class Maybe<T>
    {
        internal Maybe(T value, bool hasValue)
        {
            Value = value;
            HasValue = hasValue;
        }

        public bool HasValue { get; }

        internal T Value { get; }
    }

    public static class Maybe
    {
        public static Maybe<T> Empty<T>()
        {
            return new Maybe<T>(default(T), false);
        }

        public static Maybe<T> ToMaybe<T>(this T value)
        {
            return value == null ? Empty<T>() : new Maybe<T>(value, true);
        }

        public static T Single<T>(this Maybe<T> maybe)
        {
            if (!maybe.HasValue) throw new InvalidOperationException("The Maybe is empty.");
            return maybe.Value;
        }
    }
}
