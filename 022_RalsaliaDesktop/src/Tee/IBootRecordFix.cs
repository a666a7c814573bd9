/*
 * Seven parameterless boot-record rewrites, one per Windows release; only the Win10 and Win8 forms
 * also have a system-partition variant.
 */
using System.ComponentModel.Design;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Tee
{
    public interface IBootRecordFix
    {
        void ForceWin10BootRecords();
        void ForceWin10BootRecordsOnSystemPartition();
        void ForceWin8BootRecords();
        void ForceWin8BootRecordsOnSystemPartition();
        void ForceWin7BootRecords();
        void ForceVistaBootRecords();
        void ForceXpBootRecords();
    }    
}
