// Stand-in for the Ensure.That package (namespace EnsureThat), which is not served here.
// This is a plain stand-in with only the checks ColorMatch calls; it throws the exception
// kinds Ensure.That throws (ArgumentNullException for null, ArgumentException otherwise),
// with Ensure.That's messages unless a message is given through WithMessage.
using System;
using System.Runtime.CompilerServices;

namespace EnsureThat {
	public delegate EnsureOptions OptsFn(EnsureOptions options);

	public struct EnsureOptions {
		public string CustomMessage { get; private set; }

		public EnsureOptions WithMessage(string message) {
			return new EnsureOptions { CustomMessage = message };
		}
	}

	public static class EnsureArg {
		private const string NotNullMessage = "Value can not be null.";
		private const string NotEmptyMessage = "Empty string is not allowed. Value must have some characters.";
		private const string NotWhiteSpaceMessage = "The string can't be left empty, null or consist of only whitespaces.";
		private const string IsTrueMessage = "Expected an expression that evaluates to true.";

		public static T IsNotNull<T>(T value, [CallerArgumentExpression("value")] string paramName = null, OptsFn optsFn = null) where T : class {
			if (value == null) {
				throw new ArgumentNullException(paramName, MessageFor(optsFn, NotNullMessage));
			}
			return value;
		}

		public static string IsNotNullOrEmpty(string value, [CallerArgumentExpression("value")] string paramName = null, OptsFn optsFn = null) {
			if (value == null) {
				throw new ArgumentNullException(paramName, MessageFor(optsFn, NotNullMessage));
			}
			if (value.Length == 0) {
				throw new ArgumentException(MessageFor(optsFn, NotEmptyMessage), paramName);
			}
			return value;
		}

		public static string IsNotNullOrWhiteSpace(string value, [CallerArgumentExpression("value")] string paramName = null, OptsFn optsFn = null) {
			if (value == null) {
				throw new ArgumentNullException(paramName, MessageFor(optsFn, NotNullMessage));
			}
			if (string.IsNullOrWhiteSpace(value)) {
				throw new ArgumentException(MessageFor(optsFn, NotWhiteSpaceMessage), paramName);
			}
			return value;
		}

		public static bool IsTrue(bool value, [CallerArgumentExpression("value")] string paramName = null, OptsFn optsFn = null) {
			if (!value) {
				throw new ArgumentException(MessageFor(optsFn, IsTrueMessage), paramName);
			}
			return value;
		}

		private static string MessageFor(OptsFn optsFn, string defaultMessage) {
			if (optsFn == null) {
				return defaultMessage;
			}
			var options = optsFn(new EnsureOptions());
			return options.CustomMessage ?? defaultMessage;
		}
	}
}
