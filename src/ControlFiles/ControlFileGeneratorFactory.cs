/*
 * Turns a numeric control-file type code into the matching generator, giving each constructor only
 * the arguments it needs. Returns null for a code that matches no case. It also returns null for
 * the EFI and Canon Prisma Sync types when the current subscriber lacks the permission.
 */
using System;
using System.Globalization;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    public static class ControlFileGeneratorFactory
    {
        /// <summary>
        /// The generator's constructor runs here, so any work it does at construction, such as
        /// building a ticket, happens inside this call.
        /// </summary>
        public static IControlFileGenerator GetControlFile(long code, OrderInfo order, OrderInfoItem orderItem, ProductData product, string controlFilePath, CultureInfo culture, Guid executionID, ControlFileParameters parameters, Site siteinfo, string serverURL)
        {
            IControlFileGenerator generator = null;
            // Casting the long does not check it against the enum, so any unlisted code skips
            // every case and null is returned.
            switch ((ControlFileType)code)
            {
                case ControlFileType.Ergosoft:
                    generator = new ErgosoftControlFileGenerator(order, orderItem, product, controlFilePath);
                    break;
                case ControlFileType.Metamation:
                    generator = new MetamationControlFileGenerator(order, orderItem, product, controlFilePath);
                    break;
                case ControlFileType.Metrix:
                    generator = new MetrixControlFileGenerator(order, orderItem, product, controlFilePath, culture, executionID);
                    break;
                case ControlFileType.ImpoStrip:
                    generator = new ImpoStripControlFileGenerator(order, orderItem, product, controlFilePath, culture, executionID, parameters);
                    break;
                case ControlFileType.ImpoStripBatched:
                    generator = new ImpoStripBatchedControlFileGenerator(order, orderItem, product, controlFilePath, culture, executionID, parameters);
                    break;
                case ControlFileType.CyrorelSoap:
                    generator = new CyrorelSoapControlFileGenerator(order, orderItem, controlFilePath);
                    break;
                case ControlFileType.HPJDF:
                    generator = new HPJDFControlFileGenerator(order, orderItem, product, controlFilePath, culture);
                    break;
                case ControlFileType.FujiJDF:
                    generator = new FujiJDFControlFileGenerator(order, orderItem, product, controlFilePath, culture);
                    break;
                case ControlFileType.TucannaApproval:
                    generator = new TucannaApprovalControlFileGenerator(order, orderItem, product, controlFilePath, siteinfo);
                    break;
                case ControlFileType.CanonPrismaDirectJDF:
                    // This constructor builds the whole JDF ticket at once, so errors in the order
                    // data surface from this call.
                    generator = new CanonPrismaDirectJDFControlFileGenerator(order, orderItem, product, controlFilePath, culture, siteinfo);
                    break;
                case ControlFileType.PhoenixImposition:
                    generator = new PhoenixImpositionControlFileGenerator(order, orderItem, product, controlFilePath);
                    break;
                case ControlFileType.MinoltaFlux:
                    generator = new MinoltaFluxControlFileGenerator(order, orderItem, product, controlFilePath, culture, siteinfo);
                    break;
                case ControlFileType.EFIFiery:
                     // The permission is checked on each call; a denied type returns null just
                     // like an unknown code, so callers cannot tell the two apart.
                     if (!ApplicationContext.CurrentSubscriber.Permissions.CanUseEFI) { generator = null; break; }
                    generator = new EFIFieryControlFileGenerator(order, orderItem, product, controlFilePath);
                    break;
                case ControlFileType.CanonPrismaSync:
                    // CanUseCanon gates only the Sync generator; the Canon Prisma Direct JDF case
                    // above is created without a permission check.
                    if (!ApplicationContext.CurrentSubscriber.Permissions.CanUseCanon) { generator = null; break; }
                    generator = new CanonPrismaSyncJDFJMFControlFileGenerator(order, orderItem, product, controlFilePath, serverURL);
                    break;
                case ControlFileType.EFIFieryJMF:
                    if (!ApplicationContext.CurrentSubscriber.Permissions.CanUseEFI) { generator = null; break; }
                    generator = new EFIFieryJMFControlFileGenerator(order, orderItem, product, controlFilePath, serverURL);
                    break;
                case ControlFileType.OnyxXML:
                    // This constructor takes the site info before the control file path, unlike
                    // the other generators.
                    generator = new OnyxControlFileGenerator(order, orderItem, product, siteinfo, controlFilePath, serverURL);
                    break;
            }
            return generator;
        }
    }
}
