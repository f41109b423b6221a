/*
 * Bridges untyped IExtractor calls to strongly typed ones: the explicit interface members check
 * the runtime type of the element and forward to the typed IsMatch and abstract Extract, so
 * subclasses only handle T and TArgs.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors
{
	/// <summary>
	/// A strongly-typed element extractor.
	/// </summary>
	public abstract class ExtractorBase<T, TArgs> : IExtractor<T, TArgs>
		where T : Element
		where TArgs : ExtractorArguments
	{
		private readonly ILogger logger;

		/// <inheritdoc />
		public System.Type HandledType => typeof(T);

		public int WithinSameTypeOrder { get; }

		/// <summary>
		///  Initializes a new instance of the <see cref="ExtractorBase{T, TArgs}"/> class.
		/// </summary>
		protected ExtractorBase(ILogger logger, int withinSameTypeOrder = 0)
		{
			this.logger = logger;
			this.WithinSameTypeOrder = withinSameTypeOrder;
		}

		/// <summary>
		/// An object that is not a T fails here before the typed IsMatch is consulted.
		/// </summary>
		bool IExtractor.IsMatch(object element, ExtractorContext ctx)
			=> element is T tElement && IsMatch(tElement, ctx);

		void IExtractor.Extract(object element, IExtractedNodesWriter extracted, ExtractorContext ctx, object args)
		{
			element.ThrowIfNull(nameof(element));
			ctx.ThrowIfNull(nameof(ctx));

			if (element is T tElement)
			{
				// Arguments of another type arrive as null instead of throwing, so overrides must
				// accept a null args.
				Extract(tElement, extracted, ctx, args as TArgs);
			}
			else
			{
				// A mismatched element is only logged at debug level and skipped; nothing is
				// thrown.
				logger.LogDebug("An element and arguments with an incompatible type has been passed. Actual element {ActualType}, expected T.",
					element.GetType().Name);
			}
		}

		/// <inheritdoc />
		public abstract void Extract(T element, IExtractedNodesWriter extracted, ExtractorContext ctx, TArgs args);

		/// <inheritdoc />
		public virtual bool IsMatch(T element, ExtractorContext ctx) => true;
	}
}
