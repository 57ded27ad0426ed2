using System;
using System.Collections.Generic;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    /// <summary>
    /// Extension point for job ticket formats: the downloader calls the Process methods per file,
    /// OrderItemProcessed per item, then ExecutionFinished once to collect the ticket files
    /// written.
    /// </summary>
    public interface IControlFileGenerator
    {
        /// <summary>
        /// Indicates the control file type
        /// </summary>
        ControlFileType Type { get; }
        /// <summary>
        /// Indicates that this control file generator handles the file management in a manner
        /// unrelated to the generic file downloader.
        /// </summary>
        bool SkipFileDownload { get; }
        /// <summary>
        /// Path and file name for the control file
        /// </summary>
        string ControlFilePath { get; }

        /// <summary>
        /// Indicates that the generic file downloader should rename files using the naming conventions
        /// specified in the rule based upon status. This may be ignored by control file generators
        /// that handle files in a different way.
        /// </summary>
        bool RenameFiles { get; }

        /// <summary>
        /// Process EDoc Proof file
        /// </summary>
        /// <param name="proofURL">tFlow proof URL</param>
        /// <param name="generatedFileNames">A list that has the file name of each file that will be processed by this instance</param>
        /// <param name="sourceFiles">List of full paths to the downloaded source files (uploaded, generated, assets)</param>
        void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles);

        /// <summary>
        /// Process generated file
        /// </summary>
        /// <param name="file">File to be processed</param>
        /// <param name="generatedFileNames">A list that has the file name of each file that will be processed by this instance</param>
        /// <param name="sourceFiles">List of full paths to the downloaded source files (uploaded, generated, assets)</param>
        void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles);

        /// <summary>
        /// Process asset file
        /// </summary>
        /// <param name="asset">Product asset to be processed</param>
        /// <param name="generatedFileNames">A list that has the file name of each file that will be processed by this instance</param>
        /// <param name="sourceFiles">List of full paths to the downloaded source files (uploaded, generated, assets)</param>
        void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles);

        /// <summary>
        /// Process uploaded file
        /// </summary>
        /// <param name="file">Uploaded file to be processed</param>
        /// <param name="generatedFileName">A list that has the file name of each file that will be processed by this instance</param>
        /// <param name="sourceFiles">List of full paths to the downloaded source files (uploaded, generated, assets)</param>
        void ProcessUploadedFile(string file, string[] generatedFileName, string[] sourceFiles);

        /// <summary>
        /// Once we get all of the items in an order we call this method with
        /// information about that order item
        /// </summary>
        /// <param name="order">order for which the control file is being generated</param>
        /// <param name="item">order item for which the control file is being generated</param>
        /// <param name="jobName">job name as it is to be expressed in the control file</param>
        /// <param name="orderName">probably order number</param>
        void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string jobName, string orderName);

        /// <summary>
        /// Sent when download finished
        /// </summary>
        /// <param name="executionID"></param>
        /// <returns>Array of control files</returns>
        string[] ExecutionFinished(Guid executionID);
    }
}
