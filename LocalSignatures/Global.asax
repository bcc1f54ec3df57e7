<%@ Application Codebehind="Global.asax.cs" Inherits="LocalSignatures.MvcApplication" Language="C#" %>
