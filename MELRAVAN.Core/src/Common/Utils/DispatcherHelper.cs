namespace MELRAVAN.Common.Utils;
