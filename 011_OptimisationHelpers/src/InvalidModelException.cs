/*
 * Declares two exception types, each with a parameterless and a message constructor and no extra
 * state.
 */
using System;

namespace OptimisationHelpers
{
	public class NoValidSolutionException : Exception
	{
		public NoValidSolutionException() { }

		public NoValidSolutionException(string message) : base(message) { }
	}

	public class ProbablySmallHolesCausingAccessViolation : Exception
	{
		public ProbablySmallHolesCausingAccessViolation() { }

		public ProbablySmallHolesCausingAccessViolation(string message) : base(message) { }
	}
}
