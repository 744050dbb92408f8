namespace PrinterAutoInstaller.Models
{
    // 서버 응답의 공통 꼴: 성공 여부와 안내 문구.
    public interface IApiResponse
    {
        bool Success { get; }
        string Message { get; }
    }
}
