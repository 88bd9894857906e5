/*
 * Declares a three-way library category and a host contract for opening an added folder or
 * cancelling.
 */
using System.Windows.Controls;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Services
{
    internal enum LibraryAddCategory { Searchable, OldFormat, Other }
}

namespace GalroVik.Preview.Views
{
    internal interface ILibraryAddHost { void OpenAddedLibrary(string folder); void CancelAddLibrary(); }
}
