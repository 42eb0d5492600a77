/*
 * Loads a version 2.0 project. MuseLiveProject_v2_0 reads a KeyLog and checks its header line. It
 * then turns each later active line into an MLPCommand_v2_0 that is bound to a key on one page,
 * bound to a key on all 32 pages ("*"), or run at once during loading ("@"). MLPCommand_v2_0
 * resolves each key/value pair of its line into a fresh command instance through MLPCManager's
 * registry or aliases and validates the sequence. On Excute it runs the registered DoBeforeExcute
 * hooks before its commands, in order. Disposing the project disposes every stored page entry, and
 * each entry disposes its own commands.
 */
using WelreTra.Lib.Data.Files;
using WelreTra.Lib.Media.Vision;
using WelreTra.UI.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WelreTra.Lib.Data.Project
{
	using WelreTra.Lib.Data.Project.MLPC_v2_0_Commands;

	//命令列
	public class MLPCommand_v2_0 : IDisposable
	{
		//引數
		public MuseLiveProject_v2_0 project;
		/// <summary>
		/// The key/value pairs of one active line, left after the Page and Key arguments are
		/// skipped. Each key names a registered command or alias, and each value is that command's
		/// argument string.
		/// </summary>
		private List<KeyValuePair<string, string>> commands;
		//初次 Load 會需要使用的
		private List<IHaveDoBeforeExcuteMLPC> initList;
		//遊戲時需要執行的
		private List<IMLPCommand> workflow;

		public List<IMLPCommand> Workflow => workflow;

        public DataDictionary Data => data;

        /// <summary>
        /// Every DoBeforeExcute hook runs before any workflow command, and the commands then run in
        /// file order. Both lists are built by PreLoad in the constructor.
        /// </summary>
        public void Excute()
		{
			//先執行 DoBeforeExcute 命令
			foreach (var i in initList)
			{
				i.DoBeforeExcute(project, this);
			}
			foreach (var com in this.workflow)
			{
				com.Excute();
			}
		}

		/// <summary>
		/// 初始化並同時完成檢查的動作。
		/// </summary>
		private void PreLoad()
		{
			//初始化列表
			initList = new();
			workflow = new();
			//讀取曾經實作過 IHaveDoBeforeExcuteMLPC 的 Command
			foreach (var command in MLPCManager.Commands)
			{
				// Collected from the global registry rather than from this line's commands. So
				// every Excute calls DoBeforeExcute on all such registered commands, each through an
				// instance of this line's own, which Dispose releases.
				if (command.Value is IHaveDoBeforeExcuteMLPC)
				{
					initList.Add((IHaveDoBeforeExcuteMLPC)command.Value.Factory_Make());
				}
			}
			//初始化列表
			foreach (var command in this.commands)
			{
				//先嘗試以全名查詢
				IMLPCommand import = null;
				// Full names take precedence, and an alias is consulted only when no registered
				// command has exactly this key. In both cases Factory_Make gives this line its own
				// instance.
				if (MLPCManager.Commands.Where(val => val.Key == command.Key).Count() == 0)
				{
					//如果全名查詢失敗，則以別名搜尋所有曾經註冊在列表內的命新。
					var aliasMatches = MLPCManager.Aliases.Where(val => val.Key == command.Key);
					//如果沒有找到
					if(aliasMatches.Count() == 0)
					{
                        // Only an unknown key reaches this message. An alias matching more than
                        // one entry makes Single below throw instead.
                        throw new FormatException($"Unknown key name or alias.\"{command.Key}\"");
					}
                    import = aliasMatches.Single().Value.Factory_Make();
				}
				else
				{
					import = MLPCManager.Commands.Where(val => val.Key == command.Key).Single().Value.Factory_Make();
				}
				import.Initialise(project, this, command.Value);
				// Initialise receives the raw value string. A failure there propagates out of the
				// constructor, so the command is never added.
				workflow.Add(import);
			}
			//檢查工作流程的連貫性
			CheckWorkflow();
		}

		private void CheckWorkflow()
		{
			//檢查所有命令的 Repeatable 屬性是否符合命令出現的次數
			foreach (var one in MLPCManager.Commands)
			{
				var repeatableCheck = this.workflow.Where(val => val.Name == one.Key);
				// A command without the Repeatable flag may appear at most once in a line.
				// Occurrences are counted by each instance's Name, not by the key written in the
				// file, so an alias and a full name for the same command count together.
				if (!one.Value.MLPCommandAttribute.HasFlag(MLPCommandAttribute.Repeatable) && repeatableCheck.Count() > 1)
				{
					throw new FormatException("The command \"" + one.Key + "\" can't repeat.");
				}
			}

			//依次檢查所有命令的 CheckWorkflow 方法
			foreach (var command in workflow)
			{
			    // Each command is given the whole workflow, so its own check can see the entire
			    // line and not only itself. Any exception aborts construction.
			    command.CheckWorkflow(workflow.ToArray());
			}
		}

		//自定義存檔區------------------------------------
		private DataDictionary data = new DataDictionary();

		/// <summary>
		/// Parsing and validation happen here, so a bad line throws from the constructor and no
		/// half-built command is returned.
		/// </summary>
		public MLPCommand_v2_0(MuseLiveProject_v2_0 project, List<KeyValuePair<string, string>> commands)
		{
			this.project = project;
			this.commands = commands;
			this.PreLoad();
		}

		#region IDisposable 成員

		private bool disposed = false;

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// A "*" line stores one instance on all 32 pages, so the project disposes it once per
			// page. The flag makes every call after the first do nothing.
			if (!disposed)
			{
				if (disposing)
				{
					if (initList != null)
					{
						foreach (var x in initList)
						{
							x.Dispose();
						}
					}
					if (workflow != null)
					{
						foreach (var com in workflow)
						{
							com.Dispose();
						}
					}
				}
				disposed = true;
			}
		}

		~MLPCommand_v2_0()
		{
			Dispose(false);
		}
		#endregion
	}

	public class MuseLiveProject_v2_0 : IDisposable
	{
        public static readonly string KeyName_Project_Version = "Project.Version";
        public static readonly string KeyName_Page = "Page";
        public static readonly string KeyName_Key = "Key";
		public static readonly Version Version = new Version(2, 0);
		public static readonly string DefaultFileName = "project.mlp";

		public static readonly string DefaultProjectContent =
			"Project.Version = \"2.0\"\n" +
			"# more detail please read the file README.md\n" +
            "# or get help from our offical website:\n" +
            "# https://www.stage-docs.example/wiki/index.php/MuseLive_Documents .\n";

        #region Load

        public string Path => path;

        public DataDictionary Data => data;

        private DataDictionary data = new DataDictionary();

        //頁碼
        public static int MinPageNumber => 1;
        public static int MaxPageNumber => 32;
        private int nowPage = 1;

        public int NowPage
        {
            get => nowPage;
            set
            {
                // Accepts 1 to 32 inclusive. For example, 0 or 33 throws and leaves nowPage
                // unchanged.
                if (MinPageNumber <= value && value <= MaxPageNumber)
                {
                    nowPage = value;
                }
                else
                {
                    throw new ArgumentException($"The page number should in [{MinPageNumber}, {MaxPageNumber}].");
                }
            }
        }

		/// <summary>
		/// Pages are indexed directly by page number, so the array has 33 slots. The constructor
		/// fills 1 through MaxPageNumber and leaves slot 0 null.
		/// </summary>
		private List<KeyValuePair<Keys, MLPCommand_v2_0>>[] pages = new List<KeyValuePair<Keys, MLPCommand_v2_0>>[33];

		public List<KeyValuePair<Keys, MLPCommand_v2_0>>[] Pages
		{
			get => pages;
			set => pages = value;
		}

		public Control UIInvoker => uiInvoker;
        public Form_VisionStage Stage => stage;

        //出 Console 外的舞台
        private Control uiInvoker;
        private Form_VisionStage stage;

		//路徑
		private string path;

		//====== IComparer 類別區 ======
		private class PageItemComparer : IComparer<KeyValuePair<Keys, MLPCommand_v2_0>>
		{
			public int Compare(KeyValuePair<Keys, MLPCommand_v2_0> x, KeyValuePair<Keys, MLPCommand_v2_0> y)
			{
				// Orders entries by the numeric value of their Keys, ascending.
				return (int)x.Key - (int)y.Key;
			}
		}

        /// <summary>
        /// 讀取專案。
        /// </summary>
        /// <param name="path">路徑</param>
        /// <param name="stage">視覺化舞台</param>
        /// <param name="uiInvoker">提供 .Invoker 方法的 Control 物件</param>
        /// <param name="proProgressWindow">進度條</param>
        /// <param name="beginValue">讀取開始值</param>
        /// <param name="endValue">讀取結束值</param>
        /// <exception cref="FormatException">Project file 格式錯誤</exception>
        public MuseLiveProject_v2_0(string path, Form_VisionStage stage, Control uiInvoker, ProProgressWindow proProgressWindow = null, int beginValue = -1, int endValue = -1) 
        {
            // The lists must exist before Load, which appends to them. Loading runs inside the
            // constructor, so a format error in the file throws from here.
            for (int i = 1; i <= MaxPageNumber; i++)
            {
                pages[i] = new List<KeyValuePair<Keys, MLPCommand_v2_0>>();
            }
            this.stage = stage;
            this.uiInvoker = uiInvoker;
            this.path = path;
            Load(proProgressWindow, beginValue, endValue);
        }

        /// <summary>
        /// 請使用在 readOnly 的 KeyLog 檔案
        /// 並把結果導入
        /// </summary>
        /// <exception cref="FormatException">Project file 格式錯誤</exception>
        public void Load(ProProgressWindow proProgressWindow = null, int beginValue = -1, int endValue = -1)
		{
			//以 2/3 分出 2 個進度段
			var middleValue = beginValue + (endValue - beginValue) * 2 / 3;
			//讀取 Keylog
			var keyLog = new KeyLog_v2_0();
			// Progress is split at two thirds. For example, with begin 0 and end 90, the KeyLog
			// read reports from 0 to 60 and command processing from 60 to 90. With the default -1
			// values, every stage reports -1.
			keyLog.Load(path, proProgressWindow, beginValue, middleValue);

			//讀取 KeyLog 下一個進度
			if (proProgressWindow != null)
			{
				// Updates go through Invoke so that the window is changed on its own UI thread.
				proProgressWindow.Invoke(new Action(() =>
				{
					//讀取 Header
					proProgressWindow.SetProgress(middleValue, $"Reading header.");
				}));
			}

			//讀取 Header
			var pair = keyLog.ProcessedLines[0].Where(val => val.Key == KeyName_Project_Version).First();
			//檢查格式是否正確
			if (Version.Parse(pair.Value) != Version)
			{
				throw new FormatException("Active Line 0: Header error. It must be " +
					$"\"{KeyName_Project_Version} = \"{Version.ToString(2)}\"\".");
			}
			if(keyLog.ProcessedLines[0].Count > 1)
			{
				throw new FormatException("Active Line 0: Header error. It must be " +
					$"\"{KeyName_Project_Version} = \"{Version.ToString(2)}\"\".");
			}

			//循環讀取所有數據
			for (int activeLineIndex = 1; activeLineIndex < keyLog.ProcessedLines.Count; activeLineIndex++)
			{
				var parts = keyLog.ProcessedLines[activeLineIndex];
				// Both counters are shared with ReadParameter below. One counts anonymous values
				// consumed, and the other counts leading arguments that the command list skips.
				int anonymousValueReadCount = 0;
				int optionalKeyNameReadCount = 0;
                //設定部分
                //解析 Page，預計是一個數字，表示修改或影響某一個頁面。
                var setPage = ReadParameter(KeyName_Page);
                //如果 Page 設定為 "@"，代表初始化。
                //解析 Key，預計是一個拜訪鍵，表示觸發事件的鍵盤鍵。
                string setKey = null;
                // An "@" line reads no Key. Any anonymous value beyond the page is therefore left
                // unconsumed and fails the check below.
                if (setPage != "@")
                {
                    setKey = ReadParameter(KeyName_Key);
                }
                //Check
                //必須沒有 "@" 而多出來的 Argument
                if (parts.Where(val => Regex.Match(val.Key, $"^{KeyLog_v2_0.AnonymousValuePrefix}").Success).Count() > anonymousValueReadCount)
                {
                    throw new FormatException($"Active Line {activeLineIndex + 1}: Too many anonymous values.");
                }
                //指令區
                MLPCommand_v2_0 mlpCommand = new MLPCommand_v2_0(this, parts.Skip(optionalKeyNameReadCount).ToList());
                //指定對象
                if (setPage == "*")
                {
                    // "*" binds the same command instance to this key on every page.
                    if (AvailbableToCheckCommand(mlpCommand.Workflow.ToArray(), MLPCommandAttribute.AvailableForKeyLogPages, out _) == false)
                    {
                        throw new FormatException($"Active Line {activeLineIndex + 1}: Command can't use to KeyLog pages.");
                    }

                    // The key name is parsed again for each page. An unknown name therefore fails
                    // on the first page, before anything is added.
                    for (int i = MinPageNumber; i <= MaxPageNumber; i++)
                    {
                        try
                        {
                            pages[i].Add(new KeyValuePair<Keys, MLPCommand_v2_0>(
                                (Keys)Enum.Parse(typeof(Keys), setKey), mlpCommand));
                        }
                        catch (ArgumentException e)
                        {
                            throw new FormatException($"Active Line {activeLineIndex + 1}: {e.Message}", e);
                        }
                    }
                }
                else if (setPage == "@")
                {
                    // Initialisation lines are executed once during loading and disposed
                    // immediately. They are never stored on a page.
                    if (AvailbableToCheckCommand(mlpCommand.Workflow.ToArray(), MLPCommandAttribute.AvailableForInitialization, out int i) == false)
                    {
                        throw new FormatException($"Active Line {activeLineIndex + 1}: Command can't use to initialization page.");
                    }
                    mlpCommand.Excute();
                    mlpCommand.Dispose();
                }
                else
                {
                    if (AvailbableToCheckCommand(mlpCommand.Workflow.ToArray(), MLPCommandAttribute.AvailableForKeyLogPages, out int i) == false)
                    {
                        throw new FormatException($"Active Line {activeLineIndex + 1}: Command can't use to KeyLog page.");
                    }

                    // A non-numeric page makes int.Parse throw FormatException, which leaves Load
                    // as the documented exception type without the line number.
                    int pageNumber = int.Parse(setPage);
                    if (pageNumber < MinPageNumber || MaxPageNumber < pageNumber)
                    {
                        throw new FormatException($"Active Line {activeLineIndex + 1}: The page number should in [{MinPageNumber}, {MaxPageNumber}].");
                    }
                    try
                    {
                        // An unknown key name makes Enum.Parse throw ArgumentException. It is
                        // rewrapped as a FormatException that carries the active line number.
                        pages[pageNumber].Add(new KeyValuePair<Keys, MLPCommand_v2_0>((Keys)Enum.Parse(typeof(Keys), setKey), mlpCommand));
                    }
                    catch (ArgumentException e)
                    {
                        throw new FormatException($"Active Line {activeLineIndex + 1}: {e.Message}", e);
                    }

                }
                //更換進度比例
                if (proProgressWindow != null)
                {
                    proProgressWindow.Invoke(new Action(() =>
                    {
                        // Example: middle 60, end 90 and 4 lines give 75 when activeLineIndex is 1.
                        // The last line yields exactly endValue, and the clamp guards against float
                        // rounding.
                        var preProgress = middleValue + (endValue - middleValue) * ((float)(activeLineIndex + 1) / keyLog.ProcessedLines.Count);
                        preProgress = preProgress < endValue ? preProgress : endValue;
                        proProgressWindow.SetProgress(preProgress, $"Processing commands: {activeLineIndex + 1}/{keyLog.ProcessedLines.Count}.");
                    }));
                }
                #region ReadParameter
                // A named argument wins. Otherwise the next anonymous value by index is taken:
                // with neither Page nor Key named, the first call takes prefix+0 and the second
                // takes prefix+1. Each value found raises optionalKeyNameReadCount, so the caller
                // can skip that many leading parts. A named argument given twice throws.
                string ReadParameter(string keyName)
                {
                    var pp = parts.Where(val => val.Key == keyName);
                    if (pp.Count() > 1)
                    {
                        throw new FormatException($"Active Line {activeLineIndex + 1}: Too much optional key name arguments \"{keyName}\".");
                    }
                    else if (pp.Count() == 0)
                    {
                        pp = parts.Where(val => val.Key == KeyLog_v2_0.AnonymousValuePrefix + anonymousValueReadCount);
                        if (pp.Count() > 1)
                        {
                            throw new FormatException($"Active Line {activeLineIndex + 1}: Unknown Error, but it beacause of too much same key name argument \"{KeyLog_v2_0.AnonymousValuePrefix + anonymousValueReadCount}\".");
                        }
                        else if (pp.Count() == 0)
                        {
                            throw new FormatException($"Active Line {activeLineIndex + 1}: Missing optional key name arguments \"{keyName}\".");
                        }
                        else
                        {
                            var temp = pp.Single().Value; ++anonymousValueReadCount; ++optionalKeyNameReadCount;
                            return temp;
                        }
                    }
                    else
                    {
                        var temp = pp.Single().Value; ++optionalKeyNameReadCount;
                        return temp;
                    }
                }
                #endregion
            }
            //Finish
            if (proProgressWindow != null)
			{
				proProgressWindow.Invoke(new Action(() =>
				{
					// The final report sets exactly endValue, even for a project with no command
					// lines.
					proProgressWindow.SetProgress(endValue, $"Load project finished.");
				}));
			}
        }

        /// <summary>
        /// 指定的 commands 參數是否支援指定的功能。
        /// </summary>
        /// <param name="commands">檢查的列表 Array</param>
        /// <param name="flag">需要檢查的屬性</param>
        /// <param name="errorIndex">Array 中沒有檢查通過的 index</param>
        /// <returns>是否支援基本功能</returns>
        internal static bool AvailbableToCheckCommand(IMLPCommand[] commands, MLPCommandAttribute flag, out int errorIndex)
        {
            // Every bit of flag must be set on each command. The first failing index is reported,
            // and an empty array passes with -1. For example, a command marked only
            // AvailableForInitialization fails an AvailableForKeyLogPages check at its index.
            for(int i = 0; i < commands.Length; i++)
            {
                if((commands[i].MLPCommandAttribute & flag) != flag)
                {
                    errorIndex = i;
                    return false;
                }
            }
            errorIndex = -1;
            return true;
        }

        #endregion

        #region IDisposable

        private bool disposed = false;

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					// Slot 0 and any unfilled slots are null and skipped. Each stored command is
					// disposed, and shared "*" instances are disposed once per page.
					if (pages != null)
					{
						foreach (var items in pages)
						{
							if (items == null)
							{
								continue;
							}
							foreach (var item in items)
							{
								item.Value.Dispose();
							}
						}
					}
				}
				disposed = true;
			}
		}

		~MuseLiveProject_v2_0()
		{
			Dispose(false);
		}
		#endregion
	}
}
