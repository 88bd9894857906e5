/*
 * Turns a flat list of indexed library files into tree nodes for display, grouped by extension,
 * folder, modification date, name range or size. Files that sit in a folder whose name ends in the
 * media suffix are split off first and keyed by the directory and stem of the document they belong
 * to, so each document node can gather them as children. Each grouping builder creates group
 * nodes, adds file nodes through CreateFileNode, and records every media file it attaches in a set
 * local to that build. Once all documents are placed, media whose document was not found are
 * appended at the root in an extension-and-folder layout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using GalroVik.Preview.Localization;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views
{
    public partial class ConversionLibraryWindow : Window
    {
        /// <summary>
        /// Folder names ending with this, compared without regard to case, mark a sidecar folder:
        /// "Report_media" belongs to a document with stem "Report" in the folder's parent
        /// directory.
        /// </summary>
        private const string MediaFolderSuffix = "_media";

        /// <summary>
        /// Splits media from documents once, then hands both to the builder for the chosen mode.
        /// The second tuple element is null for every mode handled here, and any other mode throws.
        /// </summary>
        private (ObservableCollection<ConceptTreeNode>, string) BuildFileTree(
            IReadOnlyList<LibraryIndexDocument> files, LibraryGroupMode groupMode, LibrarySortMode sortMode)
        {
            var (primary, mediaByParent) = SplitPrimaryAndMedia(files);
            switch (groupMode)
            {
                case LibraryGroupMode.Extension:
                    return (BuildTreeByExtension(primary, mediaByParent, sortMode), null);
                case LibraryGroupMode.Folder:
                    return (BuildTreeByFolder(primary, mediaByParent, sortMode), null);
                case LibraryGroupMode.DateModified:
                    return (BuildTreeByDate(primary, mediaByParent, sortMode), null);
                case LibraryGroupMode.NameFlat:
                    return (BuildTreeByName(primary, mediaByParent, sortMode), null);
                case LibraryGroupMode.FileSize:
                    return (BuildTreeBySize(primary, mediaByParent, sortMode), null);
                default:
                    throw new ArgumentOutOfRangeException(nameof(groupMode), groupMode, null);
            }
        }

        /// <summary>
        /// Partitions the files in one pass: sidecar media go into lists keyed by their owning
        /// document's key, and everything else is primary. The dictionary ignores case, so media
        /// under "report_MEDIA" join the same list as those under "Report_media" in the same
        /// directory.
        /// </summary>
        private static (List<LibraryIndexDocument>, Dictionary<string, List<LibraryIndexDocument>>) SplitPrimaryAndMedia(
            IReadOnlyList<LibraryIndexDocument> files)
        {
            var primary = new List<LibraryIndexDocument>();
            var mediaByParent = new Dictionary<string, List<LibraryIndexDocument>>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                if (TryGetMediaSidecarParentKey(file, out var parentKey))
                {
                    if (!mediaByParent.TryGetValue(parentKey, out var list))
                    {
                        list = new List<LibraryIndexDocument>();
                        mediaByParent[parentKey] = list;
                    }
                    list.Add(file);
                }
                else
                {
                    primary.Add(file);
                }
            }
            return (primary, mediaByParent);
        }

        /// <summary>
        /// Builds a node for one primary document and attaches any media whose key matches the
        /// document's directory and file stem, ordered by title without regard to case. Each
        /// attached media path is recorded in attachedMedia so AppendOrphans can skip it later. Two
        /// documents sharing a directory and stem, such as Report.docx and Report.pdf, both receive
        /// the same media as children.
        /// </summary>
        private ConceptTreeNode CreateFileNode(
            LibraryIndexDocument f,
            Dictionary<string, List<LibraryIndexDocument>> mediaByParent,
            HashSet<string> attachedMedia,
            LibrarySortMode sortMode = LibrarySortMode.Name)
        {
            var id = NormalizeId(f.RelativePath);
            // The lookup may fail; ConceptId is then left null, so a node carries an id only when
            // a concept exists for it.
            _byId.TryGetValue(id, out var concept);
            // Size text is filled only when sorting by size; in every other sort mode it stays
            // null.
            var node = new ConceptTreeNode
            {
                Label = f.Title,
                Type = ExtToType(f.Extension),
                Concept = concept,
                ConceptId = concept != null ? id : null,
                LibraryFile = f,
                SizeLabel = sortMode == LibrarySortMode.Size ? FormatFileSize(f.SizeBytes) : null
            };

            // Built the same way as the key derived from a media folder, so "docs/Report.docx"
            // gives "docs|Report" and matches media in "docs/Report_media".
            var parentKey = BuildDocumentParentKey(f);
            if (mediaByParent.TryGetValue(parentKey, out var media))
            {
                foreach (var m in media.OrderBy(m => m.Title, StringComparer.OrdinalIgnoreCase))
                {
                    attachedMedia.Add(m.RelativePath);
                    // Media children carry only the file, with no concept or concept id.
                    node.Children.Add(new ConceptTreeNode
                    {
                        Label = m.Title,
                        Type = ExtToType(m.Extension),
                        LibraryFile = m,
                        SizeLabel = sortMode == LibrarySortMode.Size ? FormatFileSize(m.SizeBytes) : null
                    });
                }
            }
            return node;
        }

        /// <summary>
        /// Collects media that no document claimed, such as files in "Draft_media" with no "Draft"
        /// document beside that folder, and appends them after the grouped roots. It must run after
        /// every CreateFileNode call of the same build, because attachedMedia is only complete
        /// then.
        /// </summary>
        private void AppendOrphans(
            ObservableCollection<ConceptTreeNode> roots,
            Dictionary<string, List<LibraryIndexDocument>> mediaByParent,
            HashSet<string> attachedMedia,
            LibrarySortMode sortMode)
        {
            var orphans = mediaByParent.Values
                .SelectMany(list => list)
                .Where(m => !attachedMedia.Contains(m.RelativePath))
                .ToList();
            // With no orphans nothing is appended, so no extra top-level group appears.
            if (orphans.Count == 0)
            {
                return;
            }
            foreach (var node in BuildFileTreeFlat(orphans, sortMode))
            {
                roots.Add(node);
            }
        }

        /// <summary>
        /// Two levels: one group per extension key, then a folder subgroup for files outside the
        /// root folder group. Group labels count primary files only; attached media are not
        /// included in the number.
        /// </summary>
        private ObservableCollection<ConceptTreeNode> BuildTreeByExtension(
            List<LibraryIndexDocument> primary,
            Dictionary<string, List<LibraryIndexDocument>> mediaByParent,
            LibrarySortMode sortMode)
        {
            // Local to this build; CreateFileNode fills it and AppendOrphans reads it at the end.
            var attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var roots = new ObservableCollection<ConceptTreeNode>();
            foreach (var extGroup in primary.GroupBy(ExtensionGroupKey).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                var extNode = new ConceptTreeNode
                {
                    Label = $"{ExtensionGroupLabel(extGroup.Key)} ({extGroup.Count()})",
                    Type = ExtToType(extGroup.Key),
                    IsGroup = true
                };
                foreach (var folderGroup in extGroup.GroupBy(FolderKey).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                {
                    var target = extNode;
                    // Files in the root folder group sit directly under the extension node rather
                    // than under an extra folder level.
                    if (folderGroup.Key != RootFolderGroupKey)
                    {
                        // Folder subgroups show the raw key with no count, unlike the top-level
                        // groups.
                        var folderNode = new ConceptTreeNode { Label = folderGroup.Key, Type = "Folder", IsGroup = true };
                        extNode.Children.Add(folderNode);
                        target = folderNode;
                    }
                    foreach (var f in ApplySort(folderGroup, sortMode))
                    {
                        target.Children.Add(CreateFileNode(f, mediaByParent, attached, sortMode));
                    }
                }
                roots.Add(extNode);
            }
            AppendOrphans(roots, mediaByParent, attached, sortMode);
            return roots;
        }

        /// <summary>
        /// One level of folder groups, ordered by key ignoring case, each holding its sorted
        /// documents.
        /// </summary>
        private ObservableCollection<ConceptTreeNode> BuildTreeByFolder(
            List<LibraryIndexDocument> primary,
            Dictionary<string, List<LibraryIndexDocument>> mediaByParent,
            LibrarySortMode sortMode)
        {
            var attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var roots = new ObservableCollection<ConceptTreeNode>();
            foreach (var folderGroup in primary.GroupBy(FolderKey).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                var folderNode = new ConceptTreeNode
                {
                    Label = $"{FolderGroupLabel(folderGroup.Key)} ({folderGroup.Count()})",
                    Type = "Folder",
                    IsGroup = true
                };
                foreach (var f in ApplySort(folderGroup, sortMode))
                {
                    folderNode.Children.Add(CreateFileNode(f, mediaByParent, attached, sortMode));
                }
                roots.Add(folderNode);
            }
            AppendOrphans(roots, mediaByParent, attached, sortMode);
            return roots;
        }

        /// <summary>
        /// The checks run in the order Huge, Large, Medium, Small, and the first threshold the size
        /// reaches decides the index. A size below all four, including zero, gives 4.
        /// </summary>
        private static int SizeBucketIndex(long sizeBytes)
        {
            if (sizeBytes >= SizeBucketHuge)
            {
                return 0;
            }
            if (sizeBytes >= SizeBucketLarge)
            {
                return 1;
            }
            if (sizeBytes >= SizeBucketMedium)
            {
                return 2;
            }
            if (sizeBytes >= SizeBucketSmall)
            {
                return 3;
            }
            return 4;
        }

        /// <summary>
        /// Index 4 and any value outside 0 to 3 fall to the tiny label.
        /// </summary>
        private static string SizeBucketLabel(int bucket)
        {
            switch (bucket)
            {
                case 0:
                    return LibraryStrings.Library_SizeBucketHuge;
                case 1:
                    return LibraryStrings.Library_SizeBucketLarge;
                case 2:
                    return LibraryStrings.Library_SizeBucketMedium;
                case 3:
                    return LibraryStrings.Library_SizeBucketSmall;
                default:
                    return LibraryStrings.Library_SizeBucketTiny;
            }
        }

        private ObservableCollection<ConceptTreeNode> BuildTreeBySize(
            List<LibraryIndexDocument> primary,
            Dictionary<string, List<LibraryIndexDocument>> mediaByParent,
            LibrarySortMode sortMode)
        {
            var attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var roots = new ObservableCollection<ConceptTreeNode>();
            // Ascending index puts bucket 0 first; only buckets holding at least one file get a
            // node.
            foreach (var sizeGroup in primary.GroupBy(f => SizeBucketIndex(f.SizeBytes)).OrderBy(g => g.Key))
            {
                var sizeNode = new ConceptTreeNode
                {
                    Label = $"{SizeBucketLabel(sizeGroup.Key)} ({sizeGroup.Count()})",
                    Type = "Folder",
                    IsGroup = true
                };
                foreach (var f in ApplySort(sizeGroup, sortMode))
                {
                    sizeNode.Children.Add(CreateFileNode(f, mediaByParent, attached, sortMode));
                }
                roots.Add(sizeNode);
            }
            AppendOrphans(roots, mediaByParent, attached, sortMode);
            return roots;
        }

        /// <summary>
        /// Groups by year, then by month within the year, newest first at both levels.
        /// </summary>
        private ObservableCollection<ConceptTreeNode> BuildTreeByDate(
            List<LibraryIndexDocument> primary,
            Dictionary<string, List<LibraryIndexDocument>> mediaByParent,
            LibrarySortMode sortMode)
        {
            var attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var roots = new ObservableCollection<ConceptTreeNode>();
            // Year and month come from the local-time conversion of the UTC timestamp, so a file
            // written late in the UTC day at the end of a year can fall into the following year
            // for a user ahead of UTC.
            foreach (var yearGroup in primary.GroupBy(f => f.LastWriteUtc.ToLocalTime().Year).OrderByDescending(g => g.Key))
            {
                var yearNode = new ConceptTreeNode
                {
                    Label = $"{yearGroup.Key} ({yearGroup.Count()})",
                    Type = "Folder",
                    IsGroup = true
                };
                foreach (var monthGroup in yearGroup.GroupBy(f => f.LastWriteUtc.ToLocalTime().Month).OrderByDescending(g => g.Key))
                {
                    // Month keys run from 1 to 12, which GetMonthName turns into the current
                    // culture's month name.
                    var monthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(monthGroup.Key);
                    var monthNode = new ConceptTreeNode
                    {
                        Label = $"{monthName} ({monthGroup.Count()})",
                        Type = "Folder",
                        IsGroup = true
                    };
                    foreach (var f in ApplySort(monthGroup, sortMode))
                    {
                        monthNode.Children.Add(CreateFileNode(f, mediaByParent, attached, sortMode));
                    }
                    yearNode.Children.Add(monthNode);
                }
                roots.Add(yearNode);
            }
            AppendOrphans(roots, mediaByParent, attached, sortMode);
            return roots;
        }

        /// <summary>
        /// Buckets titles by first letter into three alphabetic ranges plus one catch-all, ordered
        /// by bucket index.
        /// </summary>
        private ObservableCollection<ConceptTreeNode> BuildTreeByName(
            List<LibraryIndexDocument> primary,
            Dictionary<string, List<LibraryIndexDocument>> mediaByParent,
            LibrarySortMode sortMode)
        {
            var attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var roots = new ObservableCollection<ConceptTreeNode>();
            foreach (var nameGroup in primary.GroupBy(f => NameBucketIndex(f.Title)).OrderBy(g => g.Key))
            {
                var nameNode = new ConceptTreeNode
                {
                    Label = $"{NameBucketLabel(nameGroup.Key)} ({nameGroup.Count()})",
                    Type = "Folder",
                    IsGroup = true
                };
                foreach (var f in ApplySort(nameGroup, sortMode))
                {
                    nameNode.Children.Add(CreateFileNode(f, mediaByParent, attached, sortMode));
                }
                roots.Add(nameNode);
            }
            AppendOrphans(roots, mediaByParent, attached, sortMode);
            return roots;
        }

        /// <summary>
        /// Leading whitespace is skipped and the letter is uppercased invariantly: "  report" gives
        /// 'R' and bucket 2. Null or blank titles, digits, punctuation and letters outside plain A
        /// to Z, such as 'É', fall to bucket 3.
        /// </summary>
        private static int NameBucketIndex(string title)
        {
            char first = string.IsNullOrWhiteSpace(title) ? '\0' : char.ToUpperInvariant(title.TrimStart()[0]);
            if (first >= 'A' && first <= 'H')
            {
                return 0;
            }
            if (first >= 'I' && first <= 'P')
            {
                return 1;
            }
            if (first >= 'Q' && first <= 'Z')
            {
                return 2;
            }
            return 3;
        }

        /// <summary>
        /// The three range labels are fixed text; only the catch-all label comes from the localized
        /// strings.
        /// </summary>
        private static string NameBucketLabel(int bucket)
        {
            switch (bucket)
            {
                case 0:
                    return "A – H";
                case 1:
                    return "I – P";
                case 2:
                    return "Q – Z";
                default:
                    return LibraryStrings.Library_NameBucketUnspecified;
            }
        }

        /// <summary>
        /// Same extension-then-folder layout as BuildTreeByExtension but with bare nodes that have
        /// no media children, concept or size label. In this file it is called only for orphaned
        /// media.
        /// </summary>
        private ObservableCollection<ConceptTreeNode> BuildFileTreeFlat(
            IReadOnlyList<LibraryIndexDocument> files, LibrarySortMode sortMode)
        {
            var roots = new ObservableCollection<ConceptTreeNode>();
            foreach (var extGroup in files.GroupBy(ExtensionGroupKey).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                var extNode = new ConceptTreeNode
                {
                    Label = $"{ExtensionGroupLabel(extGroup.Key)} ({extGroup.Count()})",
                    Type = ExtToType(extGroup.Key),
                    IsGroup = true
                };
                foreach (var folderGroup in extGroup.GroupBy(FolderKey).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                {
                    var target = extNode;
                    if (folderGroup.Key != RootFolderGroupKey)
                    {
                        var folderNode = new ConceptTreeNode { Label = folderGroup.Key, Type = "Folder", IsGroup = true };
                        extNode.Children.Add(folderNode);
                        target = folderNode;
                    }
                    foreach (var f in ApplySort(folderGroup, sortMode))
                    {
                        target.Children.Add(new ConceptTreeNode { Label = f.Title, Type = ExtToType(f.Extension), LibraryFile = f });
                    }
                }
                roots.Add(extNode);
            }
            return roots;
        }

        /// <summary>
        /// Produces "directory|stem" with forward slashes, matching the output of
        /// TryGetMediaSidecarParentKey. A file at the root gives an empty directory part, so
        /// "Notes.txt" yields "|Notes".
        /// </summary>
        private static string BuildDocumentParentKey(LibraryIndexDocument file)
        {
            var normalized = file.RelativePath.Replace('\\', '/');
            // Separators are converted to the platform's before GetDirectoryName and back to '/'
            // afterwards, so paths stored with either separator give the same key.
            var dir = Path.GetDirectoryName(normalized.Replace('/', Path.DirectorySeparatorChar));
            var dirKey = string.IsNullOrEmpty(dir) ? "" : dir.Replace('\\', '/');
            var stem = Path.GetFileNameWithoutExtension(normalized);
            return dirKey + "|" + stem;
        }

        /// <summary>
        /// Decides whether a file lives directly in a sidecar folder and, if so, rebuilds the
        /// owning document's key from that folder. For "docs/Report_media/fig1.png" the folder is
        /// "Report_media", the stem "Report", the parent "docs", giving "docs|Report". Files at the
        /// root or in deeper subfolders such as "Report_media/sub/x.png" are treated as primary
        /// documents.
        /// </summary>
        private static bool TryGetMediaSidecarParentKey(LibraryIndexDocument file, out string parentKey)
        {
            parentKey = "";
            var dir = Path.GetDirectoryName(file.RelativePath.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
            if (string.IsNullOrEmpty(dir))
            {
                return false;
            }
            var folderName = Path.GetFileName(dir);
            // The length check rejects a folder named only "_media", which would leave an empty
            // stem.
            if (string.IsNullOrEmpty(folderName)
                || !folderName.EndsWith(MediaFolderSuffix, StringComparison.OrdinalIgnoreCase)
                || folderName.Length <= MediaFolderSuffix.Length)
            {
                return false;
            }
            var stem = folderName.Substring(0, folderName.Length - MediaFolderSuffix.Length);
            // A sidecar folder at the root has no parent directory, giving "|Report" to match a
            // root-level document.
            var parentDir = Path.GetDirectoryName(dir);
            var parentDirKey = string.IsNullOrEmpty(parentDir) ? "" : parentDir.Replace('\\', '/');
            parentKey = parentDirKey + "|" + stem;
            return true;
        }
    }
}
