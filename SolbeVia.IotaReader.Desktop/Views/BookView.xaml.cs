/*
 * Drives a book-reading screen built around an embedded web browser. Script callbacks on a
 * BrowserEvents object are turned into view-model commands, and a book-wide page slider is
 * computed from per-chapter page counts kept in PagesList. The play button starts a background
 * thread that reads the current page aloud, one line at a time, by running eSpeak. Page text
 * reaches that thread through _currentText and the line counter _lineCount. The thread is
 * controlled by _pauseEvent (play and stop) and _shutdownEvent (sign-out), which the UI thread
 * sets.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using GalaSoft.MvvmLight.Messaging;
using SolbeVia.IotaReader.Common;
using SHDocVw;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace SolbeVia.IotaReader.Desktop.Views
{
	public partial class BookView
	{
		/// <summary>
		/// Property names that ViewModel_PropertyChanged reacts to; the other notifications are
		/// ignored.
		/// </summary>
		private const string PROP_CHAPTER_CONTENT = "ChapterContent";
		private const string PROP_SEARCH_BUSY = "IsSearchInProgress";

		/// <summary>
		/// Also set as BookReaderWeb.ObjectForScripting, so calls from page scripts arrive as the
		/// events subscribed in the constructor.
		/// </summary>
		private readonly BrowserEvents _browserEvents;
		private readonly IKernel _kernel;
		private readonly IMessenger _messenger;
		private readonly IThreadDispatcher _dispatcher;
		private readonly IConfigProvider _config;
        public Thread _thread;
        /// <summary>
        /// Set only by Signout; DoWork checks it right after each wait on _pauseEvent and then
        /// leaves its loop.
        /// </summary>
        private ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        /// <summary>
        /// Starts signalled, so a newly started reading thread runs at once. Play sets it, and so
        /// do Signout and the page-content handler; stop resets it, and so does DoWork at the end
        /// of a page.
        /// </summary>
        private ManualResetEvent _pauseEvent = new ManualResetEvent(true);
        /// <summary>
        /// Written by both threads: the UI thread resets it to 0 on chapter or page changes, and
        /// DoWork advances it with Interlocked.CompareExchange.
        /// </summary>
        private int _lineCount = 0;
        private string _espeakPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Each spoken line is written to test0.txt in this folder under the roaming
        /// application-data directory, and eSpeak reads it from there with -f.
        /// </summary>
        string _espeakTextFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IotaReader");
        private int _lineFrom = 0;
        private bool _new = false;
        /// <summary>
        /// Stays false until the first press of play has started the reading thread; later presses
        /// only resume that thread.
        /// </summary>
        bool _stop = false;
        /// <summary>
        /// Static and true while audio is not playing; the page-content handler ignores pages while
        /// it is true.
        /// </summary>
        static bool _stopped = true;
        /// <summary>
        /// Formatted HTML of every chapter, in ViewModel._chapters order, which CountChapterPages
        /// loads into the second browser.
        /// </summary>
        List<string> _chapterContents = null;
        static BackgroundWorker bw = new BackgroundWorker();
        WebBrowser wb = new WebBrowser();
        /// <summary>
        /// After the loading loop it holds the last chapter's id. PagesList.ItemExists on it
        /// decides which slider position the page-loaded handler uses.
        /// </summary>
        int _lastChapterId;
        private List<Common.Pages> _chapterPages;
        private bool _slideLoaded = false;
        private bool _slideStatus = true;
        private Chapter toChapter;
        /// <summary>
        /// Page within the target chapter, computed by GoToPage.
        /// </summary>
        private int _toPage = 0;
        /// <summary>
        /// Book-wide page to show on the slider once, after GoToPage moves to another chapter.
        /// </summary>
        private int _valuePage = 0;
        /// <summary>
        /// Offset passed to CurrPage when a page finishes loading; it comes from
        /// ViewModel.PageEvent.
        /// </summary>
        private int _pageOffset = 0;
        /// <summary>
        /// The eSpeak process currently or last started by DoWork; GoBack kills it.
        /// </summary>
        public Process _process;
        private string _currentText;

		/// <summary>
		/// Null whenever DataContext is not a ReaderViewModel.
		/// </summary>
		private ReaderViewModel ViewModel
		{
			get { return DataContext as ReaderViewModel; }
		}

		/// <summary>
		/// The handlers below dereference ViewModel straight away (PropertyChanged, PageEvent), so
		/// DataContext must already hold a ReaderViewModel when InitializeComponent returns.
		/// </summary>
		public BookView(IKernel kernel, IMessenger messenger, IThreadDispatcher dispatcher, IConfigProvider config)
		{
			_kernel = kernel;
			_messenger = messenger;
			_dispatcher = dispatcher;
			_config = config;

			InitializeComponent();
            // The button starts in play mode; audioPlay_OnClick and audioStop_OnClick swap this
            // handler for each other.
            AudioButton.Click += audioPlay_OnClick;
            PagesList.ClearList();
			_messenger.Register<GenericMessage<ConnectionProblem>>(this, ConnectionProblem);
			_messenger.Register<GenericMessage<Signout>>(this, Signout);

			_browserEvents = _kernel.Get<BrowserEvents>();

			// When a book finishes loading while a search result is selected, the page is scrolled
			// to that result by its CSS class.
			_browserEvents.OnBookLoaded += () =>
			{
				var result = SearchResults.SelectedItem as SearchResult;

				if (result == null)
				{
					return;
				}

				BookReaderWeb.InvokeScript("goToSearchResult", new object[]{result.CssClass});
			};

			_browserEvents.OnNextChapter += () =>
			{
				// 0 makes reading start from the first line of the next page's text.
				_lineCount = 0;
                if (ViewModel.NextChapterCommand.CanExecute(null))
                {
                    ViewModel.NextChapterCommand.Execute(null);
				}
			};

			_browserEvents.OnPreviousChapter += () =>
			{
				_lineCount = 0;
				if (ViewModel.PreviousChapterCommand.CanExecute(null))
				{
					ViewModel.PreviousChapterCommand.Execute(null);
				}
			};

			_browserEvents.OnScolio += () =>
			{
				if (ViewModel.GoToScolioCommand.CanExecute(null))
				{
					ViewModel.GoToScolioCommand.Execute(null);
				}
			};

			// CurrentPage is the page inside the chapter; CurrPage(0) turns it into a book-wide
			// number for the slider.
			_browserEvents.OnPageChanged += p =>
			{
				ViewModel.CurrentPage = p;
				BookReaderWeb.InvokeScript("showSlider", TotalPages(), CurrPage(0), ViewModel.CurrentChapter.Title);
			};

			_browserEvents.OnGoToPage += value =>
			{
				GoToPage(value);
			};

			_browserEvents.OnPageContent += content =>
			{
                // Page text only matters while audio plays; otherwise it is dropped and
                // _currentText keeps the earlier page.
                if (!_stopped)
                {
                    if (!string.IsNullOrEmpty(content))
                    {
                        // Tags and &nbsp; entities are removed and blank-line pairs folded, so
                        // each remaining line becomes one spoken unit for GetLine.
                        string cont = Regex.Replace(content, @"<[^>]+>|&nbsp;", "").Trim();
                        cont = Regex.Replace(cont, "\n\n", "\n");
                        ViewModel.WriteTextCommand.Execute(cont);
                        _currentText = cont;

                        ViewModel.GetTextCommand.Execute(null);

                        // CurrentText from the view model is compared with "<chapter id>_<page>".
                        // When it is empty or names another page, reading restarts from line 0,
                        // the first line, whether or not play was just pressed.
                        if (string.IsNullOrEmpty(ViewModel.CurrentText) || (ViewModel.CurrentText != ViewModel.CurrentChapter.Id + "_" + ViewModel.CurrentPage))
                        {
                            _lineCount = 0;
                        }
                        // The reading thread exists and pauses itself after a page's last line;
                        // setting the event here lets it start on the new page.
                        if(_stop && !_stopped)
                        {
                            try
                            {
                                _pauseEvent.Set();
                            }
                            catch(Exception noThread)
                            {
                                throw new Exception("new page" + noThread.Message);
                            }
                        }
                    }
                }
			};

			_browserEvents.OnZoomChanged += z =>
			{
				_config.Zoom = z;
				_config.Save();
			};
            _browserEvents.OnSlideStatus += x =>
            {
                ViewModel.SlideStatus = x;
            };
            // Runs after each page load. With no page counts known yet, every chapter is formatted
            // and fed to the second browser for counting.
            _browserEvents.OnPageLoaded += () =>
             {
                 _chapterPages = PagesList.GetPages();

                 if(_chapterPages.Count == 0)
                 {
                     PagesList.ClearList();

                     _chapterContents = new List<string>();
                     foreach (Chapter chapter in ViewModel._chapters)
                     {
                        try
                         {
                            string content = ViewModel.FormatChapterContent2(ViewModel.GetChapterContent(chapter), chapter.Id);
                            _chapterContents.Add(content);
                         }
                        catch (Exception ex)
                         {
                             // A chapter that fails to format is reported and left out of
                             // _chapterContents, but _lastChapterId is still updated below.
                             System.Windows.MessageBox.Show("this is the error:" + ex.ToString());
                         }

                        _lastChapterId = chapter.Id;
                     }
                     CountChapterPages();

                 }
                 // The slider position comes from _pageOffset after ChangePage. When GoToPage set
                 // _valuePage, that value is used once and then cleared.
                 if (_valuePage == 0 && PagesList.ItemExists(_lastChapterId))
                 {
                     BookReaderWeb.InvokeScript("showSlider", TotalPages(), CurrPage(_pageOffset), ViewModel.CurrentChapter.Title);
                 }
                 else if (PagesList.ItemExists(_lastChapterId) && _valuePage != 0)
                 {
                     BookReaderWeb.InvokeScript("showSlider", TotalPages(), _valuePage, ViewModel.CurrentChapter.Title);
                     _valuePage = 0;
                 }
                 else
                 {
                     // An empty Invoke at ContextIdle priority returns only after queued work of
                     // higher priority, such as layout, has run.
                     Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                     BookReaderWeb.InvokeScript("showSlider", TotalPages(), CurrPage(0), ViewModel.CurrentChapter.Title);
                 }
             };

			BookReaderWeb.ObjectForScripting = _browserEvents;

			// The initial selection is set before SelectionChanged is subscribed, so loading the
			// saved font does not save it again or call the script.
			FontChooser.SelectedItem = FontChooser.Items.Cast<ComboBoxItem>().FirstOrDefault(item => item.FontFamily.ToString() == _config.Font);
			FontChooser.SelectionChanged += FontChooser_SelectionChanged;

			ViewModel.PropertyChanged += ViewModel_PropertyChanged;

			// The settings panel background follows the saved body class; any value other than
			// black or white gets the sepia colour also used by sepiaBook_OnClick.
			if (_config.BodyClass == BodyClass.black)
			{
				SettingsContainer.Background = Brushes.Black;
            }
            else if (_config.BodyClass == BodyClass.white)
            {
                SettingsContainer.Background = Brushes.White;
            }
			else
			{
				SettingsContainer.Background = new SolidColorBrush(Color.FromRgb(247, 241, 219));
            }

            ViewModel.PageEvent += a =>
            {
                ChangePage(a);
            };

            ViewModel.ItemEvent += () =>
            {
                ChangeItem();

            };
		}

       /// <summary>
       /// The offset is stored after the dispatcher wait, and the next page-loaded event reads it
       /// through CurrPage.
       /// </summary>
       private void ChangePage(int v)
       {
           Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
           _pageOffset = v;
       }

       /// <summary>
       /// Clearing PagesList makes the next page-loaded event recount every chapter; the page
       /// targets are dropped as well.
       /// </summary>
       private void ChangeItem()
       {
           PagesList.ClearList();
           _slideLoaded = false;
           _toPage = 0;
           _valuePage = 0;
       }

		/// <summary>
		/// Total number of pages over all chapters. It also refreshes _chapterPages, sorted by
		/// chapter id, which CurrPage and GoToPage then walk.
		/// </summary>
		private int TotalPages()
		{
			int count = 0;
			
			_chapterPages = PagesList.GetPages();
			// Example: chapters with ids 1, 2, 3 and 10, 8, 12 pages give 30.
			_chapterPages = _chapterPages.OrderBy(x => x.Id).ToList();

			foreach (Common.Pages p in _chapterPages)
			{
				count += p.Count;
			}
			return count;
		}

		/// <summary>
		/// Adds the pages of all chapters before the current one, in _chapterPages order, to the
		/// current page and value. Example: counts 10 and 8, current chapter the second,
		/// CurrentPage 3, value 0 gives 13. If the current chapter is not in the list, the result
		/// is value plus all pages.
		/// </summary>
		private int CurrPage(int value)
		{
			int count = value;
			int curr = ViewModel.CurrentPage;
			int currId = ViewModel.CurrentChapter.Id;
			// When CurrentPage is 99999, the page count of the current chapter plus value is used
			// in its place.
			if (curr == 99999)
			{
				curr = PagesList.GetPage(currId).Count + value;
			}
			foreach (Common.Pages p in _chapterPages)
			{
				if (p.Id == currId)
				{
					count += curr;
					break;
				}
				count += p.Count;
			}

			return count;
		}

		/// <summary>
		/// Maps a book-wide page to a chapter and a page in it. Both bounds are inclusive, so with
		/// counts 10 and 8, value 10 stays in the first chapter (_toPage 10), while 11 goes to the
		/// second (_toPage 1, _valuePage 11). A value past the last chapter leaves pageId and
		/// startCount at 0.
		/// </summary>
		private void GoToPage(int value)
		{
			int count = 0;
			int pageId = 0;
			int startCount = 0;
			foreach (Common.Pages p in _chapterPages)
			{
				if (value >= count && value <= (count + p.Count))
				{
					pageId = p.Id;
					startCount = count;
					break;
				}
				count += p.Count;
			}

			_toPage = value - startCount;
			_valuePage = startCount + 1;

			foreach (Chapter chapter in ViewModel._chapters)
			{
				if (chapter.Id == pageId)
				{
					toChapter = chapter;
					break;
				}
			}
			// Setting CurrentChapter loads the other chapter, and its page-loaded event shows
			// _valuePage on the slider. Within the same chapter the script jumps directly and the
			// slider is updated at once.
			if (ViewModel.CurrentChapter != toChapter)
			{
				ViewModel.CurrentChapter = toChapter;
			}
			else
			{
				BookReaderWeb.InvokeScript("goToPage", _toPage);
				BookReaderWeb.InvokeScript("showSlider", TotalPages(), value, ViewModel.CurrentChapter.Title);
			}
		}

		/// <summary>
		/// Reads the private _axIWebBrowser2 field of the WPF WebBrowser by reflection to reach the
		/// underlying COM browser. It returns null when the field is absent, not yet created, or
		/// not an InternetExplorer.
		/// </summary>
		public InternetExplorer ActiveXControl
		{
			get
			{
				FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);

				if (fiComWebBrowser == null)
				{
					return null;
				}

				object objComWebBrowser = fiComWebBrowser.GetValue(BookReaderWeb);

				if (objComWebBrowser == null)
				{
					return null;
				}

				return objComWebBrowser as InternetExplorer;
			}
		}

		private void Signout(GenericMessage<Signout> message)
		{
			// After this, no connection or sign-out messages reach this view.
			_messenger.Unregister(this);
			// The view is left for good: the reading thread, paused or not, ends.
			_shutdownEvent.Set();
			_pauseEvent.Set();
		}

		private void ConnectionProblem(GenericMessage<ConnectionProblem> message)
		{
			if (message.Content.Success)
			{
				return;
			}

			// Shown on the UI thread through _dispatcher, and only for a failed connection.
			_dispatcher.Invoke(() =>
			{
				MessageBox.Show(" სავარუადოდ არ გაქვთ ინტერნეტთან წვდომა.", "კავშირის პრობლემა", MessageBoxButton.OK, MessageBoxImage.Hand);
			});
		}

		private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == PROP_CHAPTER_CONTENT)
			{
				// Each new chapter HTML replaces the whole document, and that causes the
				// Navigating and LoadCompleted events below.
				BookReaderWeb.NavigateToString(ViewModel.ChapterContent);
			}
			else if (e.PropertyName == PROP_SEARCH_BUSY && !ViewModel.IsSearchInProgress && !ViewModel.SearchResults.Any())
			{
				NoResults.Visibility = Visibility.Visible;
			}
		}

		private void browser_Navigated(object sender, NavigationEventArgs e)
		{
			HideScriptErrors(BookReaderWeb, true);
		}

		/// <summary>
		/// Sets the COM browser's Silent property by late binding, which suppresses script error
		/// dialogs; it returns quietly if the COM object is not yet there.
		/// </summary>
		public void HideScriptErrors(WebBrowser wb, bool Hide)
		{
			FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);

			if (fiComWebBrowser == null)
			{
				return;
			}

			object objComWebBrowser = fiComWebBrowser.GetValue(wb);

			if (objComWebBrowser == null)
			{
				return;
			}

			objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { Hide });
        }

		private void GoBack(object sender, RoutedEventArgs e)
		{
		    // The stop image means audio is playing. The raised click pauses reading, and after
		    // the one-second wait the running eSpeak process is killed. InvalidOperationException,
		    // thrown when the process has already exited, is ignored.
		    if (AudioImage.Source.ToString().Contains("stop.png"))
            {
                AudioButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Thread.Sleep(1000);
                try
                {
                    _process.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            }
		    App.LoadContent(_kernel.Get<CatalogView>());

		}

        /// <summary>
        /// The script call runs first, so if it throws, no thread is started and _stopped goes back
        /// to true.
        /// </summary>
        private void audioPlay_OnClick(object sender, RoutedEventArgs e)
        {
            _stopped = false;

            try 
            {
                BookReaderWeb.InvokeScript("audioPlay");
                if (!_stop)
                {
                    _thread = new Thread(DoWork) { IsBackground = true };
                    _thread.Start();
                    Console.WriteLine("Thread started running");
                    _stop = true;
                }
                else
                {
                    Console.WriteLine("Thread resuming ");
                    _pauseEvent.Set();
                }
                
                AudioButton.Click -= audioPlay_OnClick;
                AudioButton.Click += audioStop_OnClick;
                this.AudioImage.Source = new BitmapImage(new Uri("/Assets/Images/stop.png", UriKind.Relative));
            }
            catch(Exception ex)
            {
                _stopped = true;
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Reading pauses only at the top of the DoWork loop, so a line that eSpeak is already
        /// speaking is finished.
        /// </summary>
        private void audioStop_OnClick(object sender, RoutedEventArgs e)
        {
            _stopped = true;
            _pauseEvent.Reset();
            Console.WriteLine("Thread paused");

            AudioButton.Click -= audioStop_OnClick;
            AudioButton.Click += audioPlay_OnClick;
            this.AudioImage.Source = new BitmapImage(new Uri("/Assets/Images/play.png", UriKind.Relative));
        }

        private void blackBook_OnClick(object sender, RoutedEventArgs e)
		{
			// The script restyles the page, the view model stores the choice, and the panel
			// background is changed to match.
			BookReaderWeb.InvokeScript("blackBook");
			ViewModel.UpdateBodyClassCommand.Execute(BodyClass.black);
			SettingsContainer.Background = Brushes.Black;
		}

        /// <summary>
        /// Each chapter is loaded in turn into the same second browser, and each load replaces the
        /// one before. The ContextIdle wait lets queued dispatcher work run between loads.
        /// </summary>
        public void CountChapterPages()
        {

            for (int i = 0; i < _chapterContents.Count; i++)
            {
                this.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                this.BookReaderWeb2.NavigateToString(_chapterContents[i]);
                this.BookReaderWeb2.ObjectForScripting = new ObjectForScriptingHelper(this.BookReaderWeb2);
            }

        }
        private void BookReaderWeb2_LoadCompleted(object sender, NavigationEventArgs e)
        {
        }

		private void whiteBook_OnClick(object sender, RoutedEventArgs e)
		{
			BookReaderWeb.InvokeScript("whiteBook");
			ViewModel.UpdateBodyClassCommand.Execute(BodyClass.white);
			SettingsContainer.Background = Brushes.White;
		}

		private void sepiaBook_OnClick(object sender, RoutedEventArgs e)
		{
			BookReaderWeb.InvokeScript("sepiaBook");
			ViewModel.UpdateBodyClassCommand.Execute(BodyClass.other);
			SettingsContainer.Background = new SolidColorBrush(Color.FromRgb(247, 241, 219));
		}

		private void zoomIn_OnClick(object sender, RoutedEventArgs e)
		{
			BookReaderWeb.InvokeScript("zoomIn");
		}

		private void zoomOut_OnClick(object sender, RoutedEventArgs e)
		{
			BookReaderWeb.InvokeScript("zoomOut");
		}

		private void zoomReset_OnClick(object sender, RoutedEventArgs e)
		{
			BookReaderWeb.InvokeScript("zoomReset");
		}

		private void BookReaderWeb_OnLoadCompleted(object sender, NavigationEventArgs e)
		{
			FontChooser.IsEnabled = true;
			AlignChooser.IsEnabled = true;
			// If the stored alignment's radio button is already checked, setting IsChecked raises
			// no Checked event, so Align_Checked would not run; textAligned marks that case, and
			// the script is then called directly.
			var textAligned = false;
			switch (_config.TextAlign)
			{
				case TextAlign.justify:
					if (AlignJustify.IsChecked != null && AlignJustify.IsChecked.Value)
					{
						textAligned = true;
					}
					AlignJustify.IsChecked = true;
					break;
				case TextAlign.left:
					if (AlignLeft.IsChecked != null && AlignLeft.IsChecked.Value)
					{
						textAligned = true;
					}
					AlignLeft.IsChecked = true;
					break;
				case TextAlign.right:
					if (AlignRight.IsChecked != null && AlignRight.IsChecked.Value)
					{
						textAligned = true;
					}
					AlignRight.IsChecked = true;
					break;
			}

			if (textAligned)
			{
				BookReaderWeb.InvokeScript("textAligner", _config.TextAlign.ToString().ToLower());
			}
		}

		private void BookReaderWeb_OnNavigating(object sender, NavigatingCancelEventArgs e)
		{
			// Font and alignment stay disabled while a document loads, because their handlers call
			// scripts in the page; LoadCompleted enables them again.
			FontChooser.IsEnabled = false;
			AlignChooser.IsEnabled = false;
		}

		private void SearchText_OnLoaded(object sender, RoutedEventArgs e)
		{
		}

		private void Search_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (e.AddedItems.Count == 0)
			{
				return;
			}

			var result = e.AddedItems[0] as SearchResult;

			// result is null when the added item is not a SearchResult.
			BookReaderWeb.InvokeScript("goToSearchResult", new object[]{result.CssClass});
		}

		private void SearchToggle_Unchecked(object sender, RoutedEventArgs e)
		{
			ViewModel.ClearSearchCommand.Execute(null);
			BookReaderWeb.InvokeScript("resetSearch");

			NoResults.Visibility = Visibility.Collapsed;
		}

		private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
		{
			NoResults.Visibility = Visibility.Collapsed;
		}

		private void FontChooser_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var item = FontChooser.SelectedItem as ComboBoxItem;
			var value = item.FontFamily.ToString();

			ViewModel.SetFontFamilyCommand.Execute(value);
			BookReaderWeb.InvokeScript("fontChanger", value);
		}

		private void BookReaderWeb_OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Every key press is marked handled, so the browser gets no keyboard input.
			e.Handled = true;
		}

		private void Align_Checked(object sender, RoutedEventArgs e)
		{
			TextAlign value;

			// Tag is parsed case-insensitively; if parsing fails, value is default(TextAlign), and
			// that value is applied and saved.
			Enum.TryParse(((RadioButton) sender).Tag.ToString(), true, out value);

			BookReaderWeb.InvokeScript("textAligner", value.ToString().ToLower());

			_config.TextAlign = value;
			_config.Save();
		}

		/// <summary>
		/// Runs a program with no window and returns its standard output when the exit code is 0.
		/// Output is read asynchronously while standard error is read to the end, so neither pipe
		/// can fill up and block the child. Output lines are appended without line breaks.
		/// </summary>
		public static string RunExternalExe(string filename, string arguments = null)
        {
			var process = new Process();

            process.StartInfo.FileName = filename;
            if (!string.IsNullOrEmpty(arguments))
            {
                process.StartInfo.Arguments = arguments;
            }

            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.UseShellExecute = false;

            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            var stdOutput = new StringBuilder();
            process.OutputDataReceived += (sender, args) => stdOutput.Append(args.Data);

            string stdError = null;
            try
            {
                process.Start();
                process.BeginOutputReadLine();
                stdError = process.StandardError.ReadToEnd();

                process.WaitForExit();
            }
            catch (Exception e)
            {
                // A failure to start or wait is wrapped with the command line, and the original
                // exception is kept as the inner exception.
                throw new Exception("OS error while executing " + Format(filename, arguments) + ": " + e.Message, e);
            }

            if (process.ExitCode == 0)
            {
                return stdOutput.ToString();
            }

            var message = new StringBuilder();

            if (!string.IsNullOrEmpty(stdError))
            {
                message.AppendLine(stdError);
            }

            if (stdOutput.Length != 0)
            {
                message.AppendLine("Std output:");
                message.AppendLine(stdOutput.ToString());
            }

            // A non-zero exit throws with the exit code, standard error, and any standard output.
            throw new Exception(Format(filename, arguments) + " finished with exit code = " + process.ExitCode + ": " + message);
        }

        /// <summary>
        /// Example: filename "a.exe" with arguments "-b1" gives 'a.exe -b1'; with no arguments it
        /// gives 'a.exe'.
        /// </summary>
        private static string Format(string filename, string arguments)
        {
            return "'" + filename +
                ((string.IsNullOrEmpty(arguments)) ? string.Empty : " " + arguments) +
                "'";
        }
        /// <summary>
        /// One pass reads one line: wait while paused, stop on shutdown, write the line to a file,
        /// run eSpeak on it and wait for it to end, then move the counter on.
        /// </summary>
        public void DoWork()
        {
            
            while (true)
            {
                _pauseEvent.WaitOne(Timeout.Infinite);

                if (_shutdownEvent.WaitOne(0))
                    break;
                Process process = new Process();
                _process = process;
                // The line being read; the counter moves on from it only if no new page has reset
                // the counter meanwhile.
                int lineCount = _lineCount;
                
                try
                {
                    // _lineCount picks the line of _currentText to speak. It counts lines from
                    // zero.
                    string line = GetLine(lineCount);
                    // Past the last line of the page: the counter goes back to zero and the loop
                    // pauses, with nothing spoken, until the page-content handler sets
                    // _pauseEvent again for the next page.
                    if (line == null)
                    {
                        _lineCount = 0;
                        _pauseEvent.Reset();
                        continue;
                    }
                    // Every line overwrites the same file, which works because only one eSpeak
                    // process runs at a time.
                    File.WriteAllText(_espeakTextFolder + "\\test0.txt", line, Encoding.UTF8);
                    process.StartInfo.Arguments = "-vka+fka --path=\"" + _espeakPath + "\\espeak\" -b1 -f \"" + _espeakTextFolder + "\\test0.txt\"";
                }
                catch (Exception noLine)
                {
                    System.Console.WriteLine("The file could not be read:");
                    System.Console.WriteLine(noLine.Message);
                }
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                // The executable lies in an espeak subfolder of the application base directory.
                process.StartInfo.FileName = _espeakPath + @"espeak\espeak.exe";
                try
                {
                    process.Start();
                }
                catch (Exception noEspeak)
                {
                    // eSpeak cannot be started (it is not shipped): reading stops as with the stop
                    // button, and the cause is shown.
                    Dispatcher.Invoke(() =>
                    {
                        // Calling the stop handler resets _pauseEvent, so after continue the loop
                        // waits for play instead of failing again at once.
                        if (!_stopped) audioStop_OnClick(AudioButton, null);
                        MessageBox.Show(noEspeak.Message);
                    });
                    continue;
                }
                // Output is drained before WaitForExit so a full output pipe cannot keep eSpeak
                // from exiting.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Close();
                
                System.Console.WriteLine("Thread is running " + _lineCount);
                Interlocked.CompareExchange(ref _lineCount, lineCount + 1, lineCount);
            }
 
        }

        /// <summary>
        /// Skips `line` lines and returns the next, or null when there are too few. Example: "a\nb"
        /// gives "b" for 1 and null for 2. _currentText must already be set by the page-content
        /// handler, since StringReader rejects null.
        /// </summary>
        private string GetLine(int line)
        {
            using (TextReader reader = new StringReader(_currentText))
            {
                for (int i = 0; i < line; i++)
                {
                    reader.ReadLine();
                }
                return reader.ReadLine();
            }
        }

		private void ChapterTree_Click(object sender, MouseButtonEventArgs e)
		{
            // The idle wait lets pending dispatcher work, such as the tree's selection change, run
            // before the slider is recomputed.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
			BookReaderWeb.InvokeScript("showSlider", TotalPages(), CurrPage(0), ViewModel.CurrentChapter.Title);
		}
	}
}
