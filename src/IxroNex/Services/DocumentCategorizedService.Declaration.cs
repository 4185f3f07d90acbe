using DevExtreme.AspNet.Data.ResponseModel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using IxroNex.Models;
using SyviTecDB;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using Task = System.Threading.Tasks.Task;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Components.Routing;
using System.IO.Compression;
using DevExpress.Pdf;
using static Azure.Core.HttpHeader;
using iText.IO.Image;
using iText.Kernel.Pdf.Xobject;
using Microsoft.Identity.Client;
using SkiaSharp;

namespace IxroNex.Services
{
    internal partial class DocumentCategorizedService : IDocumentCategorizedService
    {
    }
}
