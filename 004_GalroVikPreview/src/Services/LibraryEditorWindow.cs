/*
 * Declares five file kinds and two ways of writing library tags.
 */
using System.Windows;

namespace GalroVik.Preview.Services;

internal enum LibraryFileKind { Documents, Pdfs, Photos, Spreadsheets, Other }
internal enum LibraryTagWriteStrategy { SidecarOnly, EmbedAndSidecar }
