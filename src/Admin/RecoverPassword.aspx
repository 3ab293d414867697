<%@ Page Title="Recuperar contraseña" Language="C#" MasterPageFile="~/Admin/Admin.Master" AutoEventWireup="true" CodeBehind="RecoverPassword.aspx.cs" Inherits="BelsaTix.Admin.RecoverPassword" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Recuperar contraseña</h1>
    <asp:Literal ID="FailureText" runat="server" />
    <asp:ValidationSummary ID="ChangeUserPasswordValidationSummary" runat="server" />
    <p>
        <asp:Label ID="CurrentPasswordLabel" runat="server" AssociatedControlID="txtUserEmail">Email:</asp:Label>
        <asp:TextBox ID="txtUserEmail" runat="server" />
        <asp:RegularExpressionValidator ID="revUserName" runat="server" ControlToValidate="txtUserEmail" ValidationExpression="^[^@\s]+@[^@\s]+\.[^@\s]+$" ErrorMessage="Ingrese un email válido." Text="*" />
    </p>
    <asp:Button ID="RecoverPasswordPushButton" runat="server" Text="Recuperar contraseña" OnClick="RecoverPasswordPushButton_Click" />
    <asp:Label ID="msgResult" runat="server" Visible="false" />
</asp:Content>
