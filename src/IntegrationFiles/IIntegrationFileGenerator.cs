/*
 * Contract for generators that write an integration file for one order into a destination path,
 * using site and product data; Type names the IntegrationFileType produced.
 */
using System;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.DTO;

namespace Ellalix.Cyrorel.Tools.AWI.IntegrationFiles
{
    public interface IIntegrationFileGenerator
    {
        /// <summary>
        /// Indicates the profile integration type
        /// </summary>
        IntegrationFileType Type { get; }

        void GenerateFileForOrder(OrderInfo order, Site siteinfo, ProductData product, string destinationPath);
    }
}
