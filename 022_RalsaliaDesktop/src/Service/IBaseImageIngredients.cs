/*
 * Supplies three sets of an image plus its layers: the previous set, the new set and a change set.
 */
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
	public interface IBaseImageIngredients
	{
		IImageIngredients PreviousImage { get; }

		IImageIngredients[] PreviousLayers { get; }

		IImageIngredients NewImage { get; }

		IImageIngredients[] NewLayers { get; }

		IImageIngredients ChangeSetImage { get; }
		IImageIngredients[] ChangeSetLayers { get; }
	}
}
