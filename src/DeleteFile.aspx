<%@ Page Language="C#" AutoEventWireup="false" Inherits="cyravan.DeleteFile" %>
