/*
 * Bridges a hosted page and the rest of the app: it is COM-visible so its public methods can be
 * called from outside .NET, and each Invoke or navigation method raises the matching event for any
 * subscribers. The bookmark and note methods work on the chapter last announced through a
 * ChapterChange message. That chapter is guarded by a lock shared by the message handler and the
 * read and save methods, and each save writes the whole chapter back to the repository in one
 * transaction.
 */
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Linq;
using SolbeVia.IotaReader.Common;
using System.Collections.Generic;


namespace SolbeVia.IotaReader.Desktop
{
    [ComVisible(true)]
    public class BrowserEvents
    {
        private readonly IMessenger _messenger;
        private readonly IRepository _repository;

        /// <summary>
        /// Set only by ChapterChange messages; it is null until the first one arrives, and until
        /// then the bookmark and note methods return null or do nothing.
        /// </summary>
        private Chapter CurrentChapter{ get; set; }
        private Chapter ThisChapter { get; set; }
        /// <summary>
        /// Guards CurrentChapter so a message arriving on another thread cannot swap the chapter
        /// during a read or save.
        /// </summary>
        private object locker = new object();

        public BrowserEvents(IMessenger messenger, IRepository repository)
        {
            _messenger = messenger;
            _repository = repository;

            _messenger.Register<GenericMessage<ChapterChange>>(this, m =>
            {
                lock (locker)
                {
                    CurrentChapter = m.Content.NewChapter;
                }
            });

            _messenger.Register<GenericMessage<ContentChange>>(this, m =>
            {
                ThisChapter = m.Content.NewChapter;
                MessageBox.Show("changed");
            });
        }

        public delegate void GoToPage(int value);
        public delegate void PageChanged(int page);
        public delegate void PageContent(string cont);
        public delegate void PageLoaded();
        public delegate void PagesCount(int count);
        public delegate void Parameterless();
        public delegate void SlideStatus(int value);
        public delegate void ZoomChanged(decimal zoom);

        public event Parameterless OnNextChapter;
        public event Parameterless OnPreviousChapter;
        public event Parameterless OnScolio;
        public event PageChanged OnPageChanged;
        public event PageContent OnPageContent;
        public event PagesCount OnPagesCount;
        public event PageLoaded OnPageLoaded;
        public event GoToPage OnGoToPage;
        public event SlideStatus OnSlideStatus;
        public event ZoomChanged OnZoomChanged;
        public event Parameterless OnBookLoaded;

        /// <summary>
        /// Each raise method checks for null first, so calling it with no subscriber does nothing
        /// instead of throwing.
        /// </summary>
        public void NextChapter()
        {
            if (OnNextChapter != null) OnNextChapter();
        }
        public void PreviousChapter()
        {
            if (OnPreviousChapter != null) OnPreviousChapter();
        }

        public void Scolio()
        {
            if (OnScolio != null) OnScolio();
        }

        public void InvokePageChanged(int page)
        {
            if (OnPageChanged != null) OnPageChanged(page);
        }
        public void InvokePageContent(string cont)
        {
            if (OnPageContent != null) OnPageContent(cont);
        }
        public void InvokePagesCount(int count)
        {
            if (OnPagesCount != null) OnPagesCount(count);
        }
        public void InvokePageLoaded()
        {
            if (OnPageLoaded != null) OnPageLoaded();
        }
        public void InvokeGoToPage(int value)
        {
            if (OnGoToPage != null) OnGoToPage(value);
        }
        public void InvokeSlideStatus(int value)
        {
            if (OnSlideStatus != null) OnSlideStatus(value);
        }
        public void InvokeZoomChanged(decimal zoom)
        {
            if (OnZoomChanged != null) OnZoomChanged(zoom);
        }

        public void BookLoaded()
        {
            if (OnBookLoaded != null) OnBookLoaded();
        }

        /// <summary>
        /// Returns null, not an empty sequence, when no chapter has been announced yet.
        /// </summary>
        public IEnumerable<Bookmark> GetBookmarks()
        {
            lock (locker)
            {
                return (CurrentChapter == null) ? null : CurrentChapter.Bookmarks;
            }
        }

        public IEnumerable<Note> GetNotes()
        {
            lock (locker)
            {
                return (CurrentChapter == null) ? null : CurrentChapter.Notes;
            }

        }

        /// <summary>
        /// Replaces the bookmark with the same Id in place, keeping its position, or appends it if
        /// none matches; for example a bookmark with Id 7 found at index 2 is overwritten at index
        /// 2, while Id 8 with no match goes to the end.
        /// </summary>
        public void SaveBookmark(Bookmark bookmark)
        {
            lock (locker)
            {
                if (CurrentChapter == null) return;
                var oldMark = CurrentChapter.Bookmarks.FirstOrDefault(b => b.Id == bookmark.Id);
                if (oldMark != null)
                {
                    var index = CurrentChapter.Bookmarks.IndexOf(oldMark);
                    CurrentChapter.Bookmarks[index] = bookmark;
                }
                else
                {
                    CurrentChapter.Bookmarks.Add(bookmark);
                }

                // The blocking Wait keeps the lock held until the save finishes, so saves from
                // different callers run one after another. On failure the transaction is rolled
                // back and the exception goes no further, while the list change made above stays
                // in memory.
                try
                {
                    _repository.BeginTransaction();
                    _repository.SaveAsync(CurrentChapter).Wait();
                    _repository.Commit();
                }
                catch (Exception)
                {
                    _repository.Rollback();
                }
            }
        }
        
        /// <summary>
        /// Same replace-or-append by Id and transactional save as SaveBookmark, applied to the
        /// chapter's notes.
        /// </summary>
        public void SaveNote(Note note)
        {
            lock (locker)
            {
                if (CurrentChapter == null) return;
                var oldNote = CurrentChapter.Notes.FirstOrDefault(n => n.Id == note.Id);
                if (oldNote != null)
                {
                    var index = CurrentChapter.Notes.IndexOf(oldNote);
                    CurrentChapter.Notes[index] = note;
                }
                else
                {
                    CurrentChapter.Notes.Add(note);
                }

                try
                {
                    _repository.BeginTransaction();
                    _repository.SaveAsync(CurrentChapter).Wait();
                    _repository.Commit();
                }
                catch (Exception)
                {
                    _repository.Rollback();
                }
            }
        }
    }
}
