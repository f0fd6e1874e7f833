/*
 * Checks a file record's path against path rules and name-suffix exclusions. It also holds a
 * JournalAccessRight value and three optional numbers, which it only stores and returns. All six
 * settings are fixed once by the constructor. IsPathExcluded first requires a rule match when
 * rules exist, then rejects names with excluded suffixes.
 */
using System;
using System.Collections.Generic;
using System.IO;

#region Private types

internal sealed partial class PathExclusionFilter
{
	#region Data fields

	/// <summary>
	/// Keys are paths; a null dictionary means every resolvable path matches.
	/// </summary>
	private Dictionary<string, MetadataDirectoryTag> m_filters;
	private HashSet<string> m_ignoredNameExtensions;
	private JournalAccessRight? m_retentionPolicyType;
	private long? m_retentionTimeLowerBound;
	private long? m_retentionSpaceUpperBound;
	private long? m_retentionSpaceLowerBound;

	#endregion

	/// <summary>
	/// How a path rule matches: File (0) the exact path, Directory everything strictly below it.
	/// </summary>
	public enum MetadataDirectoryTag
	{
		File = 0,
		Directory = 1
	}

	public PathExclusionFilter(Dictionary<string, MetadataDirectoryTag> filters, HashSet<string> ignoredNameExtensions, JournalAccessRight? reasonMask, long? maxRecords, long? startUsn, long? targetUsn)
	{
		// The fields' names differ from the parameters. GetPendingState, GetFirstUsn, GetLastUsn
		// and GetTargetUsn return reasonMask, maxRecords, startUsn and targetUsn, in that order.
		SetFilters(filters);
		SetIgnoredNameExtensions(ignoredNameExtensions);
		SetRetentionPolicyType(reasonMask);
		SetRetentionTimeLowerBound(maxRecords);
		SetRetentionSpaceUpperBound(startUsn);
		SetRetentionSpaceLowerBound(targetUsn);
	}

	#region Public methods

	public Dictionary<string, MetadataDirectoryTag> GetPathRules()
	{
		return m_filters;
	}

	private void SetFilters(Dictionary<string, MetadataDirectoryTag> _)
	{
		m_filters = _;
	}

	public HashSet<string> GetSuffixExclusions()
	{
		return m_ignoredNameExtensions;
	}

	private void SetIgnoredNameExtensions(HashSet<string> _)
	{
		m_ignoredNameExtensions = _;
	}

	public JournalAccessRight? GetPendingState()
	{
		return m_retentionPolicyType;
	}

	private void SetRetentionPolicyType(JournalAccessRight? _)
	{
		m_retentionPolicyType = _;
	}

	public long? GetFirstUsn()
	{
		return m_retentionTimeLowerBound;
	}

	private void SetRetentionTimeLowerBound(long? _)
	{
		m_retentionTimeLowerBound = _;
	}

	public long? GetLastUsn()
	{
		return m_retentionSpaceUpperBound;
	}

	private void SetRetentionSpaceUpperBound(long? _)
	{
		m_retentionSpaceUpperBound = _;
	}

	public long? GetTargetUsn()
	{
		return m_retentionSpaceLowerBound;
	}

	private void SetRetentionSpaceLowerBound(long? _)
	{
		m_retentionSpaceLowerBound = _;
	}

	/// <summary>
	/// Returns true when the record's path matches a rule, or no rules exist, and its display name
	/// has no excluded suffix. A PathResolutionException gives false unless both the rules and the
	/// suffixes are null.
	/// </summary>
	public bool IsPathExcluded(NativeFileRecord fileInfo)
	{
		try
		{
			string uniformName = fileInfo.GetPathByReference();
			bool matched = true;
			if (m_filters != null)
			{
				// When rules exist, a record whose path resolves to null never passes.
				if (uniformName == null)
				{
					return false;
				}
				matched = false;
				foreach (string i in m_filters.Keys)
				{
					if (m_filters[i] == MetadataDirectoryTag.Directory && uniformName.StartsWith(i, StringComparison.InvariantCultureIgnoreCase))
					{
						// With rule C:\A and backslash as separator, C:\A\b.txt matches. C:\A
						// fails because the lengths are equal, and C:\AB fails because B is not
						// the separator. The prefix test ignores case.
						if (i.Length == uniformName.Length || uniformName[i.Length] != Path.DirectorySeparatorChar)
						{
							continue;
						}
						matched = true;
						break;
					}
					// File rules need the whole path to match exactly, case-sensitively.
					if ((int) m_filters[i] == 0 && uniformName.Equals(i))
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
			if (m_ignoredNameExtensions != null && uniformName != null)
			{
				foreach (string ext in m_ignoredNameExtensions)
				{
					// The suffix test uses the display name, not the resolved path, and is
					// case-sensitive.
					if (fileInfo.GetDisplayName().EndsWith(ext))
					{
						return false;
					}
				}
			}
		}
		catch (PathResolutionException)
		{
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
