using System.Web.Services;
using System.Web.Services.Protocols;



namespace SHL7MessageConfirmation.WSSHL7MessageConfirmation
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void GetHL7MessageConfirmationIncrementalCompletedEventHandler(object sender, GetHL7MessageConfirmationIncrementalCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void GetHL7MessageConfirmationIncremental2CompletedEventHandler(object sender, GetHL7MessageConfirmationIncremental2CompletedEventArgs e);
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void ResetHL7MessageConfirmationExportedFlagByNameCompletedEventHandler(object sender, ResetHL7MessageConfirmationExportedFlagByNameCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void ResetHL7MessageConfirmationExportedFlagByNameAndDateCompletedEventHandler(object sender, ResetHL7MessageConfirmationExportedFlagByNameAndDateCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void GetDateExclusionMessageConfirmationCompletedEventHandler(object
        sender, GetDateExclusionMessageConfirmationCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void SetDateExclusionMessageConfirmationCompletedEventHandler(object
        sender, SetDateExclusionMessageConfirmationCompletedEventArgs e);
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void SetHL7MessageConfirmationExportedFlagByNameCompletedEventHandler(object
        sender, SetHL7MessageConfirmationExportedFlagByNameCompletedEventArgs e);


    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void GetHL7MessageConfirmationTicketCompletedEventHandler(object sender, GetHL7MessageConfirmationTicketCompletedEventArgs e);
}
