namespace MsmsImportExport
{
  #region using

  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Windows.Forms;

  #endregion

  public interface IReadSearchResultsFile : IDisposable
  {
    IEnumerable<PeptideSearchHit> Read(CancellationToken cancellationToken);
  }

  public interface IRecordProgress
  {
    double Progress { get; set; }
    event EventHandler ProgressUpdated;
  }

  public class MultiFileReader
  {
    private readonly Func<FileInfo, IReadSearchResultsFile> createReader;
    private readonly string[] fileNames;
    private List<PeptideSearchHit> hits;

    public MultiFileReader(Func<FileInfo, IReadSearchResultsFile> createReader, IEnumerable<string> fileNames)
    {
      this.createReader = createReader;
      this.fileNames = fileNames.ToArray();
    }

    public IEnumerable<PeptideSearchHit> Hits { get { return hits; } }

    public void Read(CancellationToken cancellationToken, Action<double> showProgress)
    {
      var allHits = new List<PeptideSearchHit>();
      // With no file names, Hits becomes an empty list rather than staying null.
      for (var filesDone = 0; filesDone < fileNames.Length; filesDone++)
      {
        // Each reader is disposed when its file is done, including when the file is skipped or
        // reading throws.
        using (var reader = createReader(new FileInfo(fileNames[filesDone])))
        {
          var progress = reader as IRecordProgress;
          // For-loop variables are shared across iterations, so the handler needs this per-file
          // copy. Otherwise it would read a later index. With 2 files, the second at 0.5 reports
          // (1 + 0.5) / 2 = 0.75.
          var filesBefore = filesDone;
          if (progress != null)
            progress.ProgressUpdated += (sender, e) => showProgress((filesBefore + progress.Progress) / fileNames.Length);
          // AddRange enumerates inside the try, so a SkipFileException raised lazily during
          // enumeration is caught. It drops only that file's hits and moves on to the next file.
          try
          {
            allHits.AddRange(reader.Read(cancellationToken));
          }
          catch (SkipFileException)
          {
          }
        }
      }
      // Hits is assigned only after every file is read. A cancellation or any other exception
      // leaves it as it was (null before the first full read).
      hits = allHits;
    }
  }

  public class ReaderProgress : Form
  {
    private readonly ProgressBar progressBar;
    private readonly CancellationTokenSource cancellation;

    public ReaderProgress()
    {
      progressBar = new ProgressBar { Dock = DockStyle.Top };
      cancellation = new CancellationTokenSource();
      var cancelButton = new Button { Text = @"Cancel", Dock = DockStyle.Bottom };
      cancelButton.Click += (sender, e) => cancellation.Cancel();
      Controls.Add(progressBar);
      Controls.Add(cancelButton);
      ControlBox = false;
      Height = 90;
    }

    public void Run(MultiFileReader reader)
    {
      Task reading = null;
      // Reading starts only once the form is shown, so BeginInvoke has a window handle to post to.
      Shown += (sender, e) =>
      {
        reading = Task.Run(() => reader.Read(cancellation.Token,
          progress => BeginInvoke((Action) (() => progressBar.Value = (int) (progress * 100)))), cancellation.Token);
        // The dialog closes however the task ends: completed, faulted or cancelled.
        reading.ContinueWith(task => BeginInvoke((Action) Close));
      };
      ShowDialog();
      // A task cancelled through its token is Canceled, not faulted, so cancelling returns here
      // without throwing.
      if (reading.IsFaulted)
        throw reading.Exception;
    }
  }

  public class InvokeOnControlThread
  {
    private readonly Control control;

    public InvokeOnControlThread(Control control)
    {
      this.control = control;
    }

    /// <summary>
    /// Runs the function synchronously on the control's thread and hands back its result.
    /// </summary>
    public T Invoke<T>(Func<T> function)
    {
      return (T) control.Invoke(function);
    }
  }

  public class UseFindMgfFileDialog : IAskForMgfFile
  {
    private readonly InvokeOnControlThread invoker;

    public UseFindMgfFileDialog(InvokeOnControlThread invoker)
    {
      this.invoker = invoker;
    }

    public FileInfo FindMgfFile(string mgfFileName)
    {
      // The dialog must run on the UI thread because reading happens on a worker task. A cancelled
      // dialog gives null.
      return invoker.Invoke(() =>
      {
        var dialog = new OpenFileDialog { Title = @"Find " + mgfFileName, Filter = @"MGF files (*.mgf)|*.mgf", FileName = mgfFileName };
        return dialog.ShowDialog() == DialogResult.OK ? new FileInfo(dialog.FileName) : null;
      });
    }
  }
}
