<%@ Application Inherits="cyravan.Global" Language="C#" %>
