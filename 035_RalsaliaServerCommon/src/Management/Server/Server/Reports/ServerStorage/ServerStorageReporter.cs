/*
 * Builds an XML storage report for a chosen set of volumes and supplies the XSL stylesheet that
 * renders it as an HTML table. CreateReport reads every volume, with its CVD and file counts, in
 * ascending id order. It also reads the mounted volume list and matches each volume to its mounted
 * entry to count the base images and base-image files on it. Only volumes whose ids are in the
 * requested list become rows. The finished ServerStorageReport is serialized to the caller's
 * stream, and every query goes through the management storage captured when the reporter is
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ServerStorage {
    public class ServerStorageReporter : IReporter {
        private readonly string reportNname;
        private readonly string user;
        private readonly IList<int> volumeIds;
        private readonly string creationDate;
        /// <summary>
        /// Read from ManagementEnvironment once, when the reporter is constructed, and used by
        /// every query in this class.
        /// </summary>
        private readonly IStorage storage = ManagementEnvironment.Storage;

        public ServerStorageReporter(string name, string user, IList<int> volumeIds, string creationDate) {
            reportNname = name;
            this.user = user;
            this.volumeIds = volumeIds;
            this.creationDate = creationDate;
        }

        public string GetReportParamDetails() {
            // Gives a text description of the selected volumes for showing the report's
            // parameters; the report contents themselves are not involved.
            return new ElementNameUtil(storage).VolumesListDetails(volumeIds);
        }

        public void CreateReport(Stream fileStream, IQueueStatus queueStatus) {
            // Requests one page sorted by volume id ascending, with an empty And filter and 0 and
            // Int16.MaxValue (32767) as its last two paging arguments.
            var volumes = storage.RunQuery(s => ManagementEnvironment.CreatePagingStorageOperations()
                                .NextVolumes(s, new PageProperties(new SortDescription(ElementProperties.VOLUME_ID, ElementsOrder.ASCENDING), FilterExpressions.And(), 0, Int16.MaxValue))).Elements;

            // The Volume objects from this list are what the base-image locator accepts, so each
            // paged volume is looked up here by id.
            var volumeList = storage.RunQuery(s => ManagementEnvironment.GetCommonStorageOperations().GetMountedVolumeList(s, true, false));
            var report = new ServerStorageReport {ReportName = reportNname, Username = user, Created = creationDate };
            foreach (var volumeWithCvdCount in volumes) {
                // This is null when the volume id is not in the mounted list, and GetBiParameters
                // then reports zero base images and zero base-image files.
                var volume = GetVolume(volumeWithCvdCount.Id, volumeList);
                long numOfBis;
                long numOfBiFiles;
                // Runs for every volume before the id check, so base-image queries are also made
                // for volumes that will not appear in the report.
                GetBiParameters(volume, out numOfBis, out numOfBiFiles);
                // Rows follow the ascending volume-id order of the query, not the order of
                // volumeIds. Repeated ids in volumeIds do not repeat rows, because each volume is
                // visited only once.
                if (volumeIds.Contains(volumeWithCvdCount.Id)) {
                    var volumeInfo = new ServerStorageReport.VolumeInfo
                    {
                        VolumeId = volumeWithCvdCount.Id,
                        Name = volumeWithCvdCount.Name,
                        Path = volumeWithCvdCount.Path,
                        NumOfCvds = volumeWithCvdCount.CvdsCount,
                        NumOfBis = numOfBis,
                        NumOfFiles = volumeWithCvdCount.FilesCount + numOfBiFiles,
                        Capacity = ByteUtil.GetDisplayBytesString(volumeWithCvdCount.Capacity, ConvertType.GB),
                        FreeSpace = ByteUtil.GetDisplayBytesString(volumeWithCvdCount.FreeSpace, ConvertType.GB)
                    };
                    report.Volumes.Add(volumeInfo);
                }
            }
            // Runs only after all rows are collected. The stream is flushed but left open for the
            // caller.
            WriteReport(report, fileStream);
        }

        /// <summary>
        /// Returns the number of base images the locator finds on the volume and the sum of their
        /// file counts. Example: two base images with 300 and 50 files give numOfBis 2 and
        /// numOfBiFiles 350.
        /// </summary>
        private void GetBiParameters(Volume volume, out long numOfBis, out long numOfBiFiles) {
            numOfBis = 0;
            numOfBiFiles = 0;
            // Both outputs are already zero, so an unmounted volume contributes nothing.
            if (volume == null) return;
            var bis = ManagementEnvironment.GetBiLocator().GetBisOnVolume(volume);
            numOfBis = bis.Count;
            var biids = new List<int>();
            foreach (var baseImageIdentifier in bis) {
                // The identifiers' Guid values, which are ints here, are gathered so that all
                // base-image records can be fetched in one query.
                biids.Add(baseImageIdentifier.Guid);
            }
            var bIs = storage.RunQuery(s => ManagementEnvironment.CreatePagingStorageOperations().GetBIs(s, biids)).AsList();
            foreach (var biImage in bIs) {
                numOfBiFiles += biImage.FileCount;
            }
        }

        /// <summary>
        /// Linear scan that returns the first volume with a matching id, or null when there is
        /// none.
        /// </summary>
        private static Volume GetVolume(int volumeId, IEnumerable<Volume> volumes) {
            foreach (var volume in volumes) {
                if (volume.Id == volumeId) {
                    return volume;
                }
            }
            return null;
        }

        private static void WriteReport(object report, Stream stream) {
            // The serializer is built from the runtime type, so the actual report class decides
            // which elements are written.
            var xmlSerializer = new XmlSerializer(report.GetType());
            xmlSerializer.Serialize(stream, report);
            stream.Flush();
        }

        public static string GetXsl() {
            // This is an XSLT 1.0 stylesheet that outputs HTML: header divs for the name, user and
            // date, then a table with one fixed header row and one row per VolumeInfo. Cells
            // appear in the order the child elements are serialized. The header labels assume that
            // order, and the #Layers column is filled from NumOfBis.
            return @"<?xml version='1.0'?>

<xsl:stylesheet
   xmlns:xsl='http://www.w3.org/1999/XSL/Transform'
   version='1.0'>

	<xsl:output method='html' />

	<xsl:template match='/'>
		<xsl:apply-templates />
	</xsl:template>

	<xsl:template match='ServerStorageReport'>
		<style> 
.plaintext
{
 font-family: 'Arial',sans-serif;        
}

.greenplaintext
{
 color:green;
}

.greenplaintext
{
 color:green;
}

.redplaintext
{
 color:red;
}

.categoryheader 
{ 
  font-size: 1.5em; 
  font-family: 'Arial',sans-serif;
  font-weight: bold;
} 

.reportheader
{
   font-family: 'Arial',sans-serif;
   font-weight: bold; 
   font-size: 2em;
}

a.reportheader
{
   font-family: 'Arial',sans-serif;
   font-weight: bold; 
   font-size: 1em;
}

table 
{
    width: 100%;
	border-width: 5px;
	border-spacing: 2px;
	border-style: solid;
	border-color: gray;
	border-collapse: collapse;
	cellpadding=10;
 }

.tableheader td 
{
	border-width: 3px;
	border-spacing: 2px;
	border-style: solid;
	border-color: gray;
	border-collapse: collapse;
        font-size: 1em; 
        font-family: 'Arial',sans-serif;        
        font-weight: bold;
}


.vendorheader td
{
	border-spacing: 0px;
    background-color: lightgray;
}

.programheader td
{
	border-spacing: 0px;
    background-color: lightgray;
}

td
{
        font-family: 'Arial',sans-serif;        
    BORDER-BOTTOM: 0px; BORDER-LEFT: 0px; BORDER-SPACING: 0px; BORDER-TOP: 0px; BORDER-RIGHT: gray 3px solid;
	padding: 10px;
}
  /* Folding buttons */
  div.fb {
    text-align: center;
    line-height: 0.8em;
    font-size: 1em;
    margin: 0.2em 0.4em 0em 0.1em;
    height: 0.9em;
    width: 0.9em;
    float: left;
    text-decoration: none;
    font-weight: bold; 
    border: 1px solid black;
    border: 1px solid black;
  }

  td.Downgrade
  {
     font-weight: bold; 
     background-color:LightSkyBlue;
  }

  td.MajorDowngrade
  {
     font-weight: bold; 
     background-color:DeepSkyBlue;
  }

  td.Remove
  {
     font-weight: bold; 
     background-color:DeepSkyBlue;
  }


</style>
		<xsl:apply-templates />
	</xsl:template>

	<xsl:template match='ReportName'>
		<div class='reportheader'>
			<xsl:value-of select='.'/>
		</div>
	</xsl:template>

	<xsl:template match='Username'>
		<div class='plaintext'>
			<b>Generated by: </b><xsl:value-of select='.'/><br/>
		</div>
	</xsl:template>
	<xsl:template match='Created'>		
		<div class='plaintext'>
			<b>Generated on: </b><xsl:value-of select='.'/><br/>
		</div>
		<hr />
	</xsl:template>

	<xsl:template match='Volumes'>
		<table class='tableclass'>
			<tr class='tableheader'>
				<td>Volume</td>
				<td>Id</td>
				<td>Path</td>
				<td>#CVDs</td>
				<td>#Layers</td>
				<td>#Files</td>
				<td>Capacity (GB)</td>
				<td>Free Space (GB)</td>
			</tr>
			<xsl:apply-templates />
		</table>
	</xsl:template>

	<xsl:template match='VolumeInfo'>
		<tr>
			<xsl:apply-templates />
		</tr>
	</xsl:template>
	<xsl:template match='VolumeId'>
		<td>
			<xsl:value-of select='.'/>
		</td>
	</xsl:template>
	<xsl:template match='Name'>
		<td>
			<xsl:value-of select='.'/>
		</td>
	</xsl:template>
	<xsl:template match='Path'>
		<td>
			<xsl:value-of select='.'/>
		</td>
	</xsl:template>
	<xsl:template match='NumOfCvds'>
		<td>
			<xsl:value-of select='.'/>
		</td>
	</xsl:template>
	<xsl:template match='NumOfBis'>
		<td>
			<xsl:value-of select='.'/>
		</td>
	</xsl:template>
	<xsl:template match='NumOfFiles'>
		<td>
			<xsl:value-of select='.'/>
		</td>
	</xsl:template>
	<xsl:template match='Capacity'>
		<td>
			<xsl:value-of select='.'/>
		</td>
	</xsl:template>
	<xsl:template match='FreeSpace'>
		<td>
			<xsl:value-of select='.'/>
		</td>
	</xsl:template>

	<xsl:template match='Build'>
		<hr />Generated by EvteTo Mirage <xsl:value-of select='.'/>
	</xsl:template>
</xsl:stylesheet>

            ";
        }
    }
}
