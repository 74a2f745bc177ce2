<%@ WebService Language="C#" Class="TelnoriaStubs.HL7MessageConfirmation" %>
