<%@ Page Title="Administración" Language="C#" MasterPageFile="~/Admin/Admin.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="BelsaTix.Admin.Default" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <div id="defaultContent" runat="server">
        <h1>Bienvenido<%: GetUsername() %></h1>
    </div>
</asp:Content>
