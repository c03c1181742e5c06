/*
 * Arithmetic exception for operations that need an invertible matrix, with a fixed default
 * message.
 */
using System;
using System.Runtime.Serialization;

namespace CommonLib.MatrixMath {
	[Serializable]
	public class SingularMatrixException : ArithmeticException {
		public SingularMatrixException() : base("Invalid operation on a singular matrix.") { }
		/// <summary>
		/// Deserialization constructor, paired with the Serializable attribute.
		/// </summary>
		protected SingularMatrixException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext) { }
	}
}
