/*
 * Declares a three-value enum naming where library place names come from.
 */
namespace GalroVik.Preview.Services;

internal enum LibraryPlaceNameSource { Gazetteer, Nominatim, Manual }
