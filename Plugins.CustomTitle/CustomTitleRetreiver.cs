/*
 * Derives a document name and group name from an application's window title, using tab-separated
 * regex rules read from a local and a common settings file. GetDocument runs under a lock. It
 * loads the rules lazily, checks a recent-file cache, then tries each rule for the process and
 * returns the first one that yields a non-empty title. Reading the local rules path the first time
 * starts a watcher on that file, and each change clears the loaded rules so that the next call
 * reads both files again. When the jump-list retriever is enabled, a recent file path can replace
 * the document name.
 */
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Plugins.CustomTitle
{
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DoNotCache, CallOrder = 11)]
	public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
	{
		private readonly string commonRulesDir;
		private readonly string localRulesDir;

		private class TitleRule
		{
			public string? ProcessName { get; set; }
			public string? TitlePattern { get; set; }
			public string? DocumentPattern { get; set; }
			public string? TitleReplacement { get; set; }
			public string? DocumentReplacement { get; set; }
		}
		private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
		private readonly RecentFileCache recentFileCache;
		private CustomTitleFileWatcher? ctFileWatcher;
		private readonly object invokeLocker = new();
		private string? localRulesFilePath;
		private string? commonRulesFilePath;
		private TitleRule[]? rules;

		#region Properties
		/// <summary>
		/// The first read has a side effect: it stores the path and starts the watcher on it.
		/// StartWatch reads this property again, but the field is already set by then, so it does
		/// not recurse.
		/// </summary>
		private string LocalRulesFilePath
		{
			get
			{
				if (localRulesFilePath == null)
				{
					localRulesFilePath = GetLocalRulesFilePath();
					StartWatch();
				}

				return localRulesFilePath;
			}
		}

		private string CommonRulesFilePath => commonRulesFilePath ??= GetCommonRulesFilePath();

		/// <summary>
		/// Local rules are placed before common rules, so for the same process a local rule is
		/// tried first. The change handler sets the field to null, which makes the next read load
		/// both files again.
		/// </summary>
		private TitleRule[]? Rules => rules ??= LoadRules(LocalRulesFilePath).Union(LoadRules(CommonRulesFilePath)).ToArray();

		#endregion

		public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
		{
			this.commonRulesDir = commonRulesDir;
			this.localRulesDir = localRulesDir;
			this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
			this.recentFileCache = new RecentFileCache();
		}

		public string GetCommonRulesFilePath()
		{
			return Path.Combine(commonRulesDir, ".customTitle-settings");
		}

		public string GetLocalRulesFilePath()
		{
			return Path.Combine(localRulesDir, ".CustomTitle-settings");
		}

		public DocumentInfo? GetDocument(ApplicationInfo application)
		{
			lock (invokeLocker)
			{
				if (Rules != null)
				{
					// A cached result for this application is returned before any rule is
					// evaluated.
					var documentInfo = recentFileCache.GetOrClearFromCache(application);
					if (documentInfo != null)
					{
						return documentInfo;
					}

					// Rules are tried in file order. A rule that leaves the title empty falls
					// through to the next one.
					foreach (var rule in Rules.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.OrdinalIgnoreCase)))
					{
						string title = "";
						string documentName = "";
						// With no replacement, the title is the first capture group whose trimmed
						// text is non-empty. For example, pattern "(.*) - (.*)" on " - Editor"
						// gives an empty group 1 and then "Editor". A pattern with no groups
						// leaves the title empty.
						if (rule.TitleReplacement == null)
						{
							var windowTitlematch = Regex.Match(application.WindowTitle, rule.TitlePattern!);
							if (windowTitlematch.Success && windowTitlematch.Groups.Count >= 2)
							{
								for (int j = 1; j < windowTitlematch.Groups.Count; j++)
								{
									title = windowTitlematch.Groups[j].ToString().Trim();
									if (!string.IsNullOrEmpty(title))
									{
										break;
									}
								}
							}
						}
						else
						{
							// With a replacement, every match in the title is expanded with the
							// format, for example "$1". If nothing matched, the rule is skipped
							// even when a later rule could apply.
							if (!TryFormat(application.WindowTitle, rule.TitlePattern!, rule.TitleReplacement!, out title))
							{
								continue;
							}
						}

						if (rule.DocumentPattern != null)
						{
							if (rule.DocumentReplacement == null)
							{
								var documentNamematch = Regex.Match(application.WindowTitle, rule.DocumentPattern!);
								if (documentNamematch.Success && documentNamematch.Groups.Count >= 2)
								{
									for (int j = 1; j < documentNamematch.Groups.Count; j++)
									{
										documentName = documentNamematch.Groups[j].ToString().Trim();
										if (!string.IsNullOrEmpty(documentName))
										{
											break;
										}
									}
								}
							}
							else
							{
								if (!TryFormat(application.WindowTitle, rule.DocumentPattern!, rule.DocumentReplacement!, out documentName))
								{
									continue;
								}
							}
						}
						else
						{
							// With no document pattern, the document name is the same as the
							// title.
							documentName = title;
						}

						if (!string.IsNullOrEmpty(title))
						{
							if (jumpListRecentFileRetriever.IsEnabled)
							{
								var (path, pathFromCache) = jumpListRecentFileRetriever.GetRecentFilePathDocument(title, application.ProcessId!.Value);

								var result = new DocumentInfo
								{
									DocumentGroupName = title,
									DocumentName = path ?? documentName,
									DocumentType = "Title"
								};

								// The result is cached only when the jump-list path came from its
								// cache and either a path was found or
								// CheckJumpListFileRetryExceeded returns true. Otherwise the next
								// call queries the jump list again.
								if (pathFromCache)
								{
									if (path != null || recentFileCache.CheckJumpListFileRetryExceeded(true))
									{
										recentFileCache.Cache(application, result);
									}
								}

								return result;
							}

							{
								// When jump lists are disabled, every non-empty result is cached.
								var result = new DocumentInfo
								{
									DocumentGroupName = title,
									DocumentName = documentName,
									DocumentType = "Title"
								};
								recentFileCache.Cache(application, result);
								return result;
							}
						}
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Counts evaluator calls because Regex.Replace returns the input unchanged when nothing
		/// matches. For example, input "abc" with pattern "x" gives "abc" and a count of 0, so the
		/// method returns false.
		/// </summary>
		private bool TryFormat(string input, string pattern, string format, out string result)
		{
			var i = 0;
			result = Regex.Replace(input, pattern, m =>
			{
				i++;
				return m.Result(format);
			});
			return i > 0;
		}

		public void Dispose()
		{
			lock (invokeLocker)
			{
				StopWatch();
			}
		}

		private void StartWatch()
		{
			try
			{
				// Stopping the old watcher first keeps the handler subscribed to only one watcher.
				// If this step fails, the error is logged and no watcher remains, so later edits
				// to the file do not trigger a reload.
				StopWatch();
				ctFileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
				ctFileWatcher.Start();
				ctFileWatcher.Changed += CT_FileWatcher_Changed;
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}

		private void StopWatch()
		{
			if (ctFileWatcher != null)
			{
				ctFileWatcher.Stop();
				ctFileWatcher.Changed -= CT_FileWatcher_Changed;
				ctFileWatcher = null;
			}
		}

		private void CT_FileWatcher_Changed(object? sender, EventArgs e)
		{
			lock (invokeLocker)
			{
				rules = null;
			}
		}

		/// <summary>
		/// A missing file yields no rules. Lines are split on Environment.NewLine. A line is
		/// skipped if it starts with "#" or has no tab after its first character. The columns are:
		/// process, title pattern, document pattern, document replacement, title replacement. Any
		/// exception is logged and produces an empty array.
		/// </summary>
		private static TitleRule[] LoadRules(string filename)
		{
			try
			{
				string text = "";
				IOHelper.PerformIOActionWithRetry(delegate
				{
					if (File.Exists(filename)) text = File.ReadAllText(filename, Encoding.UTF8);
				});
				string[] lines = text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
				return lines.Where(line => !line.StartsWith("#") && line.IndexOfAny(new char[] { '\t' }) > 0).Select(line =>
				{
					string[] fields = line.Split('\t', StringSplitOptions.None);
					TitleRule rule = new TitleRule();
					rule.ProcessName = fields[0].Trim();
					rule.TitlePattern = fields[1].Trim();
					rule.DocumentPattern = GetTrimmedPart(fields, 2);
					rule.TitleReplacement = GetTrimmedPart(fields, 4);
					rule.DocumentReplacement = GetTrimmedPart(fields, 3);

					return rule;
				}).ToArray();
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				return new TitleRule[0];
			}
		}

		/// <summary>
		/// Returns null when a column is absent or blank, so an empty column means there is no
		/// pattern or replacement.
		/// </summary>
		internal static string? GetTrimmedPart(string[] fields, int index)
		{
			if (fields.Length <= index) return null;
			string? value = fields[index]?.Trim();
			if (value != null && !string.IsNullOrEmpty(value))
			{
				return value;
			}
			return null;
		}
	}
}
