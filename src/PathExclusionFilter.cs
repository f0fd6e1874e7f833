/*
 * Stores file-record filter settings (path rules, name-suffix exclusions, a reason mask, a record
 * limit and a start and target USN) and decides whether one file record passes the path and suffix
 * filters. The settings are fixed at construction through private setters and read back through
 * public getters. IsPathIncluded first requires a match against the path rules, when there are
 * any, and then rejects names ending in an excluded suffix. The reason mask, record limit and USN
 * values are only stored and returned here.
 */
using System;
using System.Collections.Generic;
using System.IO;

#region Private types

internal sealed partial class PathExclusionFilter
{
	#region Data fields

	private Dictionary<string, MetadataDirectoryTag> m_filters;
	private HashSet<string> m_ignoredNameExtensions;
	private JournalAccessRight? m_reasonMask;
	private long? m_maxRecords;
	private long? m_startUsn;
	private long? m_targetUsn;

	#endregion

	/// <summary>
	/// How a path rule matches: File (0) the exact path, Directory everything strictly below it.
	/// </summary>
	public enum MetadataDirectoryTag
	{
		File = 0,
		Directory = 1
	}

	/// <summary>
	/// Each argument is stored as given. A null rule dictionary or a null suffix set turns that
	/// check off in IsPathIncluded.
	/// </summary>
	public PathExclusionFilter(Dictionary<string, MetadataDirectoryTag> filters, HashSet<string> ignoredNameExtensions, JournalAccessRight? reasonMask, long? maxRecords, long? startUsn, long? targetUsn)
	{
		SetFilters(filters);
		SetIgnoredNameExtensions(ignoredNameExtensions);
		SetReasonMask(reasonMask);
		SetMaxRecords(maxRecords);
		SetStartUsn(startUsn);
		SetTargetUsn(targetUsn);
	}

	#region Public methods

	public Dictionary<string, MetadataDirectoryTag> GetPathRules()
	{
		return m_filters;
	}

	private void SetFilters(Dictionary<string, MetadataDirectoryTag> value)
	{
		m_filters = value;
	}

	public HashSet<string> GetSuffixExclusions()
	{
		return m_ignoredNameExtensions;
	}

	private void SetIgnoredNameExtensions(HashSet<string> value)
	{
		m_ignoredNameExtensions = value;
	}

	public JournalAccessRight? GetReasonMask()
	{
		return m_reasonMask;
	}

	private void SetReasonMask(JournalAccessRight? value)
	{
		m_reasonMask = value;
	}

	public long? GetMaxRecords()
	{
		return m_maxRecords;
	}

	private void SetMaxRecords(long? value)
	{
		m_maxRecords = value;
	}

	public long? GetStartUsn()
	{
		return m_startUsn;
	}

	private void SetStartUsn(long? value)
	{
		m_startUsn = value;
	}

	public long? GetTargetUsn()
	{
		return m_targetUsn;
	}

	private void SetTargetUsn(long? value)
	{
		m_targetUsn = value;
	}

	/// <summary>
	/// The result starts as included. If any rule dictionary is set, the path must match one
	/// Directory or File rule. After that, any matching suffix excludes the record. If the path
	/// cannot be resolved, the record is excluded whenever either filter is set.
	/// </summary>
	public bool IsPathIncluded(NativeFileRecord fileInfo)
	{
		try
		{
			string uniformName = fileInfo.GetPathByReference();
			bool matched = true;
			if (m_filters != null)
			{
				// When path rules are present, a record with no resolved path cannot match any
				// rule, so it is excluded.
				if (uniformName == null)
				{
					return false;
				}
				matched = false;
				foreach (string i in m_filters.Keys)
				{
					if (m_filters[i] == MetadataDirectoryTag.Directory && uniformName.StartsWith(i, StringComparison.InvariantCultureIgnoreCase))
					{
						// The prefix must end exactly at a separator. With separator '\\', rule
						// "C:\Data" matches "C:\Data\a.txt", because index 7 holds '\\'. It does
						// not match "C:\Data" itself, which has equal length, or "C:\Database",
						// where index 7 holds 'b'.
						if (i.Length == uniformName.Length || uniformName[i.Length] != Path.DirectorySeparatorChar)
						{
							continue;
						}
						matched = true;
						break;
					}
					// A File rule matches the exact path only, compared case-sensitively,
					// unlike the prefix rule.
					if (m_filters[i] == MetadataDirectoryTag.File && uniformName.Equals(i))
					{
						matched = true;
						break;
					}
				}
			}
			if (!matched)
			{
				return false;
			}
			// The suffix test runs on the file name, not the full path. It uses
			// string.EndsWith(string), which is culture-sensitive and case-sensitive. A null path
			// reaches this point only when there are no path rules, and then suffixes are not
			// checked.
			if (m_ignoredNameExtensions != null && uniformName != null)
			{
				foreach (string ext in m_ignoredNameExtensions)
				{
					if (fileInfo.GetFileName().EndsWith(ext))
					{
						return false;
					}
				}
			}
		}
		catch (PathResolutionException)
		{
			// An unresolvable path is excluded if any path or suffix filter is set. With no
			// filters, control falls through and the record is included.
			if (m_filters != null || m_ignoredNameExtensions != null)
			{
				return false;
			}
		}
		return true;
	}

	#endregion
}

#endregion
