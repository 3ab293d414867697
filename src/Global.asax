<%@ Application Codebehind="Global.asax.cs" Inherits="BelsaTix.Global" Language="C#" %>
