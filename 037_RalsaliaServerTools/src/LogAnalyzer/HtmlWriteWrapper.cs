/*
 * Writes two linked HTML files for log analysis. One is the full log, where marked lines carry an
 * anchor id. The other is a summary whose entries link to those anchors. An instance built with
 * isActive false opens no files, and every write and Dispose is then a no-op, so callers can use
 * it without checks. The closing tags and file handles are written and released only in Dispose,
 * so the files are complete only after disposal.
 */
using System;
using System.IO;
using System.Web;
namespace Ralsalia.Server.Tools.LogAnalyzer
{
    class HtmlWriteWrapper : IDisposable
    {
        public string LogFileName { get; private set; }
        public string SummaryFileName { get; private set; }

        readonly FileStream logHtmlStream;
        readonly FileStream warningSummaryHtmlStream;
        readonly StreamWriter logWriter;
        readonly StreamWriter summaryWriter;

        /// <summary>
        /// Set once in the constructor; it decides whether any stream or writer field was created.
        /// </summary>
        readonly bool isActive = false;

        //######################################################################
        #region Public

        public HtmlWriteWrapper( string logFileName, string summaryFileName, bool isActive )
        {
            this.LogFileName = logFileName;
            this.SummaryFileName = summaryFileName;
            this.isActive = isActive;

            if ( !isActive )
                return;

            // FileMode.Create overwrites an existing file. FileShare.ReadWrite lets other readers
            // open the files while they are being written.
            logHtmlStream = new FileStream( logFileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite );
            warningSummaryHtmlStream = new FileStream( summaryFileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite );

            logWriter = new StreamWriter( logHtmlStream );
            summaryWriter = new StreamWriter( warningSummaryHtmlStream );

            // The pre element keeps the original spacing of the log lines.
            logWriter.WriteLine( "<html><body><pre>" );
            summaryWriter.WriteLine( "<html><head><style type='text/css'>body { font-family: sans-serif; font-size: 0.9em; } a {text-decoration:none;}</style></head><body><pre>" );
        }

        public void WriteSummaryLink( int fragmentCount, string line )
        {
            // The href uses only the file name of LogFileName, so the summary must sit in the same
            // folder as the log. fragmentCount must equal the linkId given to WriteLogLine. For
            // example, fragmentCount 3 and a log at out\log.html give href log.html#link3, which
            // matches the span with id link3.
            if ( isActive )
                summaryWriter.WriteLine ( "<a href='{0}#link{1}'>{2}</a>", Path.GetFileName(LogFileName), fragmentCount, HttpUtility.HtmlEncode(line) );
        }

        public void WriteLogLine ( string line, int linkId )
        {
            // A linkId of -1 writes a plain line, and any other value writes a red bold span with
            // that id. Each line is HTML-encoded, so markup in the log shows as text.
            if ( isActive )
                logWriter.WriteLine ( linkId != -1? string.Format( "<span style='color:red; font-weight: bold;' id='link{0}'>{1}</span>", linkId, HttpUtility.HtmlEncode(line) ):HttpUtility.HtmlEncode(line) );
        }

        #endregion

        //######################################################################
        #region IDisposable Member

        public void Dispose()
        {
            if ( !isActive )
                return;
            logWriter.WriteLine( "</pre></body></html>" );
            summaryWriter.WriteLine( "</pre></body></html>" );

            // Each writer is closed before its stream so that buffered text, including the closing
            // tags, is flushed to the file.
            logWriter.Close();
            logWriter.Dispose();
            logHtmlStream.Close();
            logHtmlStream.Dispose();

            summaryWriter.Close();
            summaryWriter.Dispose();
            warningSummaryHtmlStream.Close();
            warningSummaryHtmlStream.Dispose();
        }

        #endregion
    }
}
