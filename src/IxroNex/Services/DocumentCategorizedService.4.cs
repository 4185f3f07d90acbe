using ClosedXML.Excel;
using DevExpress.Data.Helpers;
using DevExpress.Data.XtraReports.Wizard.Presenters;
using DevExpress.Pdf.Native;
using DevExpress.XtraReports.UI;
using DevExtreme.AspNet.Data.ResponseModel;
using DevExtreme.AspNet.Data.ResponseModel.Internal;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using iText.Layout.Renderer;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using IxroNex.Classes;
using IxroNex.CustomExceptions;
using IxroNex.Extentions;
using IxroNex.Models;
using IxroNex.Models.CombinedObjects;
using IxroNex.RepoSchemaConfigurations.BL.Models.DTOs;
using SyviTecDB;
using SyviTecDB.Classes;
using SyviTecDB.Helpers;
using SyviTecDB.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextArchive;
using SyviTecDB.Models.ContextGeneral;
using static log4net.Appender.ColoredConsoleAppender;
using static SyviTecDB.Models.ContextGeneralStaticParameters;
using Document = SyviTecDB.Models.Document;
using DocumentMetaData = SyviTecDB.Classes.DocumentMetaData;
using Permissions = SyviTecDB.Models.Permissions;
using Task = System.Threading.Tasks.Task;
using MyTask = SyviTecDB.Models.ContextGeneral.Task;
using DevExpress.Compression;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Components.Routing;
using Aspose.Words.Drawing;
using IxroNex.Services.BlobStorage;
using System.IO.Compression;
using static iText.Kernel.Pdf.Colorspace.PdfShading;
using DevExpress.Pdf;
using static Azure.Core.HttpHeader;
using iText.IO.Image;
using iText.Kernel.Pdf.Xobject;
using EditAction = SyviTecDB.Classes.EditAction;
using Microsoft.Identity.Client;
using Microsoft.Graph;
using Microsoft.IdentityModel.Tokens;
using SkiaSharp;
using DevExpress.Data.Mask;
using DevExpress.Xpo.Logger;
using SecondaryRegisterMetaData = SyviTecDB.Classes.SecondaryRegisterMetaData;
using DevExpress.XtraReports.Extensions;

namespace IxroNex.Services
{
    internal partial class DocumentCategorizedService : IDocumentCategorizedService
    {
    }
}
