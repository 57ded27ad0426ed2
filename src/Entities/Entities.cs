namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    using System;
    using System.ComponentModel;

     
    /// <summary>
    /// Values are stored as integers, so existing numbers must not be changed.
    /// </summary>
    public enum  AssetTypes
    {
        Image= 0,
        MailingList = 1,
        Document = 2,
        Other = 3
    }

     
    public enum  AssetUsage
    {
        /// <summary>
        /// Powers of two so scopes can be combined as bit flags, although the enum has no Flags
        /// attribute.
        /// </summary>
        All = 1,
        Subscriber = 2,
        Site = 4,
        Group = 8,
        User = 16,
        Product = 32
    }

    
    /// <summary>
    /// Values are persisted as longs and 8 is not assigned; new generators take a fresh number, and
    /// the Description text is what the UI shows.
    /// </summary>
    public enum ControlFileType : long
    {
        [Description("None")]
        None = 0,
        [Description("Ergosoft")]
        Ergosoft = 1,
        [Description("Metamation Imp 4")]
        Metamation = 2,
        [Description("Metrix (Beta)")]
        Metrix = 3,
        [Description("Impostrip Single Job")]
        ImpoStrip = 4,
        [Description("Cyrorel XML")]
        CyrorelSoap = 5,
        [Description("HP SmartStream JDF")]
        HPJDF = 6,
        [Description("Fujifilm XMF JDF")]
        FujiJDF = 7,
        [Description("Tucanna tFlow Approval")]
        TucannaApproval = 9,
        [Description("Impostrip Autoflow (Gang)")]
        ImpoStripBatched = 10,
        [Description("Canon PRISMAdirect JDF")]
        CanonPrismaDirectJDF = 11,
        [Description("Tilia Labs Phoenix CSV")]
        PhoenixImposition = 12,
        [Description("Minolta Flux")]
        MinoltaFlux = 13,
        [Description("EFI Fiery JDF (Beta)")]
        EFIFiery = 14,
        [Description("Canon PRISMAsync JMF/JDF")]
        CanonPrismaSync = 15,
        [Description("EFI Fiery JMF/JDF")]
        EFIFieryJMF = 16,
        /// <summary>
        /// Onyx Xml job ticket
        /// </summary>
        [Description("Onyx XML")]
        OnyxXML = 17
    }

    
    public enum FileDestination
    {
        /// <summary>
        /// Description holds a resource key, not display text.
        /// </summary>
        [Description("FileDestinationSystemPath")]
        SystemPath,
        [Description("FileDestinationFTP")]
        FTP
    }

    
    public enum FileType
    {
        /// <summary>
        /// Description is the short tag used for the file category.
        /// </summary>
        [Description("asset")]
        Asset,
        [Description("gen")]
        Generated,
        [Description("upload")]
        Uploaded
    }

    
    public enum HttpVerb
    {
        Get,
        Put,
        Delete,
        Post
    }

    
    public enum IntegrationFileType : long
    {
        [Description("ePace")]
        ePace = 1,
        [Description("Printmatics XML")]
        Printmatics = 2
    }

    /// <summary>
    /// Byte-backed; 0 prices the kit through one product engine, 1 prices each selected kit.
    /// </summary>
    public enum KitOptionPricingType : byte
    {
        SingleProductEngine = 0,

        EachSelectedKit = 1
    }

    
    public enum MeasurementUnits
    {
        /// <summary>
        /// Numbering starts at 1, so a default of 0 matches no unit.
        /// </summary>
        points=1,
        inches=2,
        cm=3,
        mm=4
    }

    
    public enum CyrorelVersion
    {
        V5,
        V6
    }

    
    /// <summary>
    /// Declaration order fixes the implicit values 0 to 5, so inserting a member shifts every
    /// stored value.
    /// </summary>
    public enum QueuingReleaseType
    {
        /// <summary>
        /// Indicated that the release of job tickets will be determined by the number of unique jobs
        /// processed.
        /// </summary>
        [Description("NumberOfUniqueJobs")]
        NumberOfUniqueJobs,
        /// <summary>
        /// Indicates that the release of job tickets will be determined by the total quantity of 
        /// all job tickets
        /// </summary>
        [Description("TotalQuantity")]
        TotalQuantity,
        /// <summary>
        /// Indicates that the release of job tickets will be determined by the number of hours
        /// that have passed since the initial download request
        /// </summary>
        [Description("Hours")]
        Hours,
        /// <summary>
        /// Indicates that all job tickets are released at the start of the day following the 
        /// initial download request.
        /// </summary>
        [Description("Daily")]
        Daily,
        /// <summary>
        /// Indicates that all job tickets are released at the start of the week following the 
        /// initial download request
        /// </summary>
        [Description("Weekly")]
        Weekly,
        /// <summary>
        /// Indicates that all job tickets are released at the start of the month following 
        /// the initial download request
        /// </summary>
        [Description("Monthly")]
        Monthly
    }

    
    public enum ReportTypeExport
    {
        OrderDetail,
        OrderDetailCompact,
        ItemDetail,
        PickList,
        OrderSummary,
        OrderSummaryCompact
    }

    
    /// <summary>
    /// Implicitly numbered; reordering changes stored rule settings. Descriptions are resource
    /// keys.
    /// </summary>
    public enum RuleAttribute
    {
        [Description("AttributePrependDateTimeToFileName")]
        PrependDateTimeToFileName,
        [Description("AttributePrependOrderAndItemNumberToFileName")]
        PrependOrderAndItemNumberToFileName,
        [Description("AttributeCreateFolderForOrder")]
        CreateFolderForOrder,
        [Description("AttibuteCreateFolderForItem")]
        CreateFolderForItem,
        [Description("AttributeDownloadProductAssets")]
        DownloadProductAssets,
        [Description("AttributeDownloadUploadedFiles")]
        DownloadUploadedFiles,
        [Description("AttributeDownloadGeneratedFiles")]
        DownloadGeneratedFiles,
        [Description("AttributeCreateFolderForUser")]
        CreateFolderForUser,
        [Description("AttributeDownloadUploadedFilesPreviews")]
        DownloadUploadedFilesPreviews,
        [Description("AttributeDownloadProductionProof")]
        DownloadProductionProof,
        [Description("AttributeDoNotUnzipFile")]
        DoNotUnzipFile
    }

    
    /// <summary>
    /// CatchAll is fixed at 0 and the rest follow in order, so new rule types belong at the end.
    /// </summary>
    public enum RuleType
    {
        [Description("RuleTypeCatchAll")]
        CatchAll = 0,
        [Description("RuleTypeSiteNameOrUrlMatches")]
        SiteNameOrUrlMatches,
        [Description("RuleTypeProductNameOrUrlMatches")]
        ProductNameOrUrlMatches,
        [Description("RuleTypeBuyerUserNameOrEmailMatches")]
        BuyerUserNameOrEmailMatches,
        [Description("RuleTypeProductAttributeKeyMatches")]
        ProductAttributeKeyMatches,
        [Description("RuleTypePrinterLocationMatches")]
        PrinterLocationMatches,
        [Description("RuleTypeUserProfileAttributeMatches")]
        UserProfileAttributeKeyMatches
    }


    /// <summary>
    /// Numbers line up with the positions of the same stages in WorkflowStageMeaning, for example
    /// Press is 8 in both.
    /// </summary>
    public enum WorkFlowStatus : int
    {
        [Description("Prepress")]
        Prepress = 5,
        [Description("Press")]
        Press = 8,
        [Description("Bindery")]
        Bindery = 9,
        [Description("Special")]
        Special = 10,
        [Description("Shipping")]
        Shipping = 11,
        [Description("OrderComplete")]
        OrderComplete = 12,
        [Description("OrderCancelled")]
        OrderCancelled = 13,
        [Description("NoneCustom")]
        None = 14
    }
    
    /// <summary>
    /// Position sets the value; the placeholder members keep later stages on their numbers, so none
    /// may be removed.
    /// </summary>
    public enum WorkflowStageMeaning
    {
        none,
        EstimateClarification,
        Quote,
        QuoteAcceptance,
        OrderReceived,
        
        Prepress,
        notUsed6,
        notUsed7,

        Press,
        Bindery,
        Special,
        
        Shipping,

        OrderCompleted,
        OrderCancelled,
        
        NoneItem,

        EstimateRequest
    }

}
