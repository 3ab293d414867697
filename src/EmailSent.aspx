<%@ Page Language="C#" %>
<%-- Sends the queued mail. A scheduler requests this page. --%>
<% BelsaTix.Class.EmailSent.Execute(); %>
