/*
 * Exception type that carries only a message, with no inner exception.
 */
using System;

namespace AlvaRio.SellerChecker
{
    internal sealed class UserProblem : Exception
    {
        internal UserProblem(string message) : base(message) { }
    }
}
