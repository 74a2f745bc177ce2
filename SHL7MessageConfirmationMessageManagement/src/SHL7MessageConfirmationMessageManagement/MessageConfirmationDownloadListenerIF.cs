/*
 * Declares a callback contract that reports completion, with a success flag and a message count.
 */
using SHL7MessageConfirmation.WSSHL7MessageConfirmation;
using System;


namespace SHL7MessageConfirmationMessageManagement
{
    public interface MessageConfirmationDownloadListenerIF
    {
        void downwloadComplete(Boolean success, int nombreMessages);
    }
}
