<%@ Application Codebehind="Global.asax.cs" Inherits="AmsServer.WebApiApplication" Language="C#" %>
