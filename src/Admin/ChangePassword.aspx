<%@ Page Title="Cambiar contraseña" Language="C#" MasterPageFile="~/Admin/Admin.Master" AutoEventWireup="true" CodeBehind="ChangePassword.aspx.cs" Inherits="BelsaTix.Admin.ChangePassword" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Cambiar contraseña</h1>
    <asp:Literal ID="FailureText" runat="server" />
    <asp:ValidationSummary ID="ChangeUserPasswordValidationSummary" runat="server" />
    <p>
        <asp:Label ID="CurrentPasswordLabel" runat="server" AssociatedControlID="CurrentPassword">Contraseña actual:</asp:Label>
        <asp:TextBox ID="CurrentPassword" runat="server" TextMode="Password" />
        <asp:RequiredFieldValidator ID="CurrentPasswordRequired" runat="server" ControlToValidate="CurrentPassword" ErrorMessage="La contraseña actual es obligatoria." Text="*" />
    </p>
    <p>
        <asp:Label ID="NewPasswordLabel" runat="server" AssociatedControlID="NewPassword">Contraseña nueva:</asp:Label>
        <asp:TextBox ID="NewPassword" runat="server" TextMode="Password" />
        <asp:RequiredFieldValidator ID="NewPasswordRequired" runat="server" ControlToValidate="NewPassword" ErrorMessage="La contraseña nueva es obligatoria." Text="*" />
    </p>
    <p>
        <asp:Label ID="ConfirmNewPasswordLabel" runat="server" AssociatedControlID="ConfirmNewPassword">Confirmar la contraseña nueva:</asp:Label>
        <asp:TextBox ID="ConfirmNewPassword" runat="server" TextMode="Password" />
        <asp:RequiredFieldValidator ID="ConfirmNewPasswordRequired" runat="server" ControlToValidate="ConfirmNewPassword" ErrorMessage="La confirmación es obligatoria." Text="*" />
        <asp:CompareValidator ID="NewPasswordCompare" runat="server" ControlToCompare="NewPassword" ControlToValidate="ConfirmNewPassword" ErrorMessage="La confirmación no coincide con la contraseña nueva." Text="*" />
    </p>
    <asp:Button ID="ChangePasswordPushButton" runat="server" Text="Cambiar contraseña" OnClick="ChangePasswordPushButton_Click" />
    <asp:Label ID="msgResult" runat="server" Visible="false" />
</asp:Content>
