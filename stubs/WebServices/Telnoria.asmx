<%@ WebService Language="C#" Class="TelnoriaStubs.Telnoria" %>
