/*
 * Builds a practice copy of a KSH chart that covers a chosen measure range at a chosen playback
 * speed, along with trimmed and tempo-changed audio. BrowseChart reads the chosen chart to set the
 * title, the measure count and a clamped end measure, and SetOutFolder picks where results go.
 * ExportChart then uses that state with StartMeasure, EndMeasure and PlaybackSpeed. It splits the
 * chart on its "--" separator lines, adds up the audio times, runs ffmpeg twice per music file,
 * and writes the header and the selected measures with tempos and offsets scaled by the speed. A
 * chart must be chosen before exporting, because ExportChart reads ChartFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace KSM_Practice_Chart_Maker
{
    /// <summary>
    /// やりこみ用KSHファイル保存ツール
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Paths that do not exist are silently ignored, so the previous value stays.
        /// </summary>
        public string ChartFile
        {
            get { return m_chartFile; }
            set
            {
                if(File.Exists(value))
                {
                    m_chartFile = value;
                }
            }
        }
        public string OutFolder
        {
            get { return m_outFolder; }
            set
            {
                if (m_outFolder != value)
                {
                    m_outFolder = value;
                }
            }
        }
        public string ChartTitle
        {
            get { return m_chartTitle; }
            set
            {
                if (m_chartTitle != value)
                {
                    m_chartTitle = value;
                }
            }
        }
        public int StartMeasure
        {
            get { return m_StartMeasure; }
            set
            {
                if(value != m_StartMeasure)
                {
                    m_StartMeasure = value;
                }
            }
        }
        public int EndMeasure
        {
            get { return m_EndMeasure; }
            set
            {
                if(value != m_EndMeasure)
                {
                    // Clamps to the measure count found by BrowseChart; before any chart is loaded
                    // that limit is the default 100.
                    if(value > m_MaxMeasures)
                    {
                        m_EndMeasure = m_MaxMeasures;
                    }
                    else
                    {
                        m_EndMeasure = value;
                    }
                }
            }
        }
        public double PlaybackSpeed
        {
            get { return m_playbackSpeed; }
            set
            {
                if(value != m_playbackSpeed)
                {
                    m_playbackSpeed = value;
                }
            }
        }

        int m_EndMeasure = 100;
        int m_StartMeasure = 0;
        /// <summary>
        /// Number of measures in the loaded chart, set by BrowseChart and used to bound the export
        /// loops and to decide whether the trailing section is copied.
        /// </summary>
        int m_MaxMeasures = 100;
        double m_playbackSpeed = 100;
        string m_chartFile = "";
        string m_chartTitle = "";
        string m_outFolder = "";
        /// <summary>
        /// Absolute paths of the chart's music files, filled from its "m=" line by ExportChart.
        /// </summary>
        string[] m_musicFiles;

        public MainWindow()
        {
            InitializeComponent();
            // Lets bindings in the window's markup resolve against the properties of this window.
            this.DataContext = this;
        }

        //譜面読み込み
        private void BrowseChart(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.Filter = "ksh files (*.ksh)|*.ksh";
            dialog.ShowDialog();
            // When the dialog is cancelled its FileName stays empty, which fails this check and
            // leaves everything unchanged.
            if (File.Exists(dialog.FileName))
            {
                ChartFile = dialog.FileName;
                chartFileTextbox.Text = ChartFile;

                var chartText = File.ReadAllText(ChartFile);

                //小節数確認
                try
                {
                    // Splitting on a line that holds only "--" gives the header, then one piece
                    // per measure, then the text after the last separator, so the measure count is
                    // the piece count minus 2. For example, a header, three measures and a
                    // trailing piece give 5 pieces and 3 measures.
                    m_MaxMeasures = (chartText.Split(new[] { System.Environment.NewLine+"--"+ System.Environment.NewLine }, StringSplitOptions.None).Length - 2);

                    using (var sr = new StringReader(chartText))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (line.StartsWith("title="))
                            {
                                ChartTitle = line.Substring("title=".Length);
                                titleText.Text = ChartTitle;
                                // Only the first "title=" line counts.
                                break;
                            }

                        }
                    }
                    if (EndMeasure > m_MaxMeasures)
                    {
                        EndMeasure = m_MaxMeasures;
                        endMeasureText.Text = m_MaxMeasures.ToString();
                    }
                }
                catch
                {
                    // Any failure while reading leaves a chart with zero measures, so an export
                    // covers no measures.
                    m_MaxMeasures = 0;
                    EndMeasure = 0;
                    endMeasureText.Text = "0";
                }

            }

        }

        //保存
        private void ExportChart(object sender, RoutedEventArgs e)
        {
            // Same split as in BrowseChart: index 0 is the header and index n is measure n.
            var measures = File.ReadAllText(ChartFile).Split(new[] { System.Environment.NewLine + "--" + System.Environment.NewLine }, StringSplitOptions.None);
            double currentTempo = 120; //BPM
            double currentNumerator = 4;
            double currentDenominator = 4;
            string jacketFile = "";
            double startAudioTime = 0;
            double endAudioTime = 0;

            //BPM・ジャケット・楽曲ファイルを読み込む
            for (int headerIndex = 0; headerIndex < 2; headerIndex++)
            {
                // Both the header and the first measure are scanned, so a tempo, jacket or music
                // line in either is picked up.
                using (var sr = new StringReader(measures[headerIndex]))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.StartsWith("t="))
                        {
                            // Splitting on '=' and '-' keeps the last number, so a range such as
                            // "t=120-240" gives 240.
                            currentTempo = double.Parse(line.Split(new[] { '=', '-' }).Last(), System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else if (line.StartsWith("jacket="))
                        {
                            jacketFile = Path.Combine(new System.IO.FileInfo(ChartFile).Directory.FullName, line.Substring("jacket=".Length));
                        }
                        else if (line.StartsWith("m="))
                        {
                            // Several music files separated by ';' are each resolved against the
                            // chart's folder.
                            m_musicFiles = line.Substring(2).Split(new[] { ';' });
                            for (int i = 0; i < m_musicFiles.Length; i++)
                            {
                                m_musicFiles[i] = Path.Combine(new System.IO.FileInfo(ChartFile).Directory.FullName, m_musicFiles[i]);
                            }
                        }
                    }
                }
            }

            // PlaybackSpeed is a percentage, so 150 becomes a factor of 1.5.
            var chartSpeed = PlaybackSpeed / 100;
            double measureTimeSpan = (currentNumerator / currentDenominator) * 4 * (60f / currentTempo);

            // A line that starts with four characters in the range 0–2 counts as one note division
            // of a measure.
            var noteLineRegex = new Regex("^[0-2][0-2][0-2][0-2]");

            //何小節で区切られているか確認
            for (int measure = 1; measure <= Math.Min((EndMeasure+1), m_MaxMeasures); measure++)
            {
                // Measures are processed up to EndMeasure + 1 but never past the last one.
                var measureLines = measures[measure].Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                int divisionCount = measureLines.Count(l => noteLineRegex.Match(l).Success);
                // Each division lasts one share of the measure length. A 4/4 measure at 120 BPM
                // lasts 1 × 4 × 0.5 = 2 s, so with 16 division lines each one lasts 0.125 s.
                measureTimeSpan = (currentNumerator / currentDenominator) * 4 * (60f / currentTempo) / divisionCount;

                //区切りごとに時間をチェック
                foreach (var divisionLine in measureLines)
                {
                    //BPM
                    if (divisionLine.StartsWith("t="))
                    {
                        currentTempo = double.Parse(divisionLine.Split(new[] { '=', '-' }).Last(), System.Globalization.CultureInfo.InvariantCulture);
                        measureTimeSpan = (currentNumerator / currentDenominator) * 4 * (60f / currentTempo) / divisionCount;
                    }
                    //拍子
                    else if (divisionLine.StartsWith("beat="))
                    {
                        currentNumerator = double.Parse(divisionLine.Split(new[] { '=' }).Last().Split(new[] { '/' })[0], System.Globalization.CultureInfo.InvariantCulture);
                        currentDenominator = double.Parse(divisionLine.Split(new[] { '=' }).Last().Split(new[] { '/' })[1], System.Globalization.CultureInfo.InvariantCulture);
                        measureTimeSpan = (currentNumerator / currentDenominator) * 4 * (60 / currentTempo) / divisionCount;
                    }
                    //搬入の直前の区切りを抜き出して時間を参照する
                    else if (noteLineRegex.Match(divisionLine).Success)
                    {
                        // The audio start is the total length of measures 1 through StartMeasure,
                        // and the end is the total through EndMeasure. Tempo or beat changes only
                        // affect the divisions that follow them in the same measure.
                        startAudioTime += (measure <= StartMeasure ? (measureTimeSpan) : 0);
                        endAudioTime += (measure <= EndMeasure ? (measureTimeSpan) : 0);
                    }
                }
            }
            //tempo=正規化｡{8|4|2|1.8|など}は､0.5~2の範囲に正規化
            double appliedSpeed = 1.0;
            // Each atempo stage is kept within 0.5–2.0, so larger or smaller factors are chained.
            // For 3.0: 3 > 2 adds "atempo=2.0" and leaves 1.5, which is then added directly,
            // giving "atempo=1.0,atempo=2.0,atempo=1.5".
            double remainingSpeed = chartSpeed;
            var atempoFilters = new List<string>();
            atempoFilters.Add("atempo=1.0");
            // At a speed factor of 1.0 the loop never runs and only "atempo=1.0" is used.
            while(appliedSpeed != chartSpeed)
            {
                if (remainingSpeed > 2.0)
                {
                    atempoFilters.Add("atempo=2.0");
                    remainingSpeed /= 2.0;
                    appliedSpeed *= 2.0;
                }
                else if (remainingSpeed < 0.5)
                {
                    atempoFilters.Add("atempo=0.5");
                    remainingSpeed /= 0.5;
                    appliedSpeed *= 0.5;
                }
                else
                {
                    atempoFilters.Add("atempo=" + remainingSpeed.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    appliedSpeed *= remainingSpeed;
                }
            }
            string atempo = string.Join(",", atempoFilters);

            // The name combines the chart's folder name, the measure range and the speed factor,
            // for example "song-10to20-1.5xSpeed".
            var outFolder = Path.Combine(OutFolder, new System.IO.FileInfo(ChartFile).Directory.Name + "-" + StartMeasure.ToString() + "to" + EndMeasure.ToString() + "-"+ chartSpeed.ToString()+"xSpeed");
            System.IO.Directory.CreateDirectory(outFolder);

            for (int i = 0; i < m_musicFiles.Length; i++)
            {
                // Cuts the time range without re-encoding into a "temp" file, with the source's
                // extension, in the working directory; "-y" overwrites the temp file left by the
                // previous run.
                var audioExtractArg = string.Format("-y -i {0} -ss {1} -to {2} -acodec copy {3}", QuoteArgument(m_musicFiles[i]), startAudioTime.ToString(System.Globalization.CultureInfo.InvariantCulture), endAudioTime.ToString(System.Globalization.CultureInfo.InvariantCulture), QuoteArgument("temp" + Path.GetExtension(m_musicFiles[i])));
                // ffmpeg is started by name, and each step waits for it to finish because the next
                // step reads its output.
                Process.Start("ffmpeg", audioExtractArg).WaitForExit();
                Logger(audioExtractArg);
                // Applies the atempo chain and writes the result into the output folder under the
                // original file name, leaving out any video stream.
                var changeSpeedArg = string.Format("-y -i {0} -filter:a {1} -vn {2}", QuoteArgument("temp" + Path.GetExtension(m_musicFiles[i])), QuoteArgument(atempo), QuoteArgument(Path.Combine(outFolder, Path.GetFileName(m_musicFiles[i]))));
                Process.Start("ffmpeg", changeSpeedArg).WaitForExit();
                Logger(changeSpeedArg);
            }

            // The chart is written as UTF-8 with a byte order mark, and the encoder throws on
            // invalid characters.
            var sw = new StreamWriter(Path.Combine(outFolder, Path.GetFileName(ChartFile))               ,false,new UTF8Encoding(true,true));

            //ファイル出力していく
            //一番最初の小節を処理
            using (var sr = new StringReader(measures[0]))
            {
                string divisionLine;
                while ((divisionLine = sr.ReadLine()) != null)
                {
                    //BPMはdouble or int
                    if (divisionLine.StartsWith("t="))
                    {
                        double tmpTempo = double.Parse(divisionLine.Split(new[] { '=', '-' }).Last(), System.Globalization.CultureInfo.InvariantCulture);
                        // Header tempos are scaled by the speed factor, so "t=120" at 1.5× becomes
                        // "t=180".
                        sw.WriteLine("t=" + (tmpTempo * chartSpeed).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else if (divisionLine.StartsWith("title="))
                    {
                        sw.WriteLine("title=" + ChartTitle);
                    }
                    else if (divisionLine.StartsWith("information=") || divisionLine.StartsWith("o="))
                    {
                        //何もしない
                    }
                    else
                    {
                        sw.WriteLine(divisionLine);
                    }
                }
                // Replaces the dropped information line with the chosen range and speed.
                sw.WriteLine("information="+"Measures: "+StartMeasure+" to "+ EndMeasure + " || Speed: "+PlaybackSpeed+"%");
            }

            // Measures before the practice range are still read so that their beat and tempo
            // changes reach the current values, but their lines are not written.
            for (int measure = 0; measure <= EndMeasure; measure++)
            {
                //練習の最初の4分小節に区切り記号挿入
                if (measure >= StartMeasure + 1)
                {
                    // Each written measure is preceded by a separator, and the closing one is
                    // added after the loop.
                    sw.WriteLine("--");
                }

                //最初の小節の直後に練習開始の4/4小節の情報を入力する
                if (measure == StartMeasure + 1)
                {
                    // The first practice measure starts with the tempo and beat carried over from
                    // the skipped measures, scaled to the new speed.
                    sw.WriteLine("t=" + (currentTempo * chartSpeed).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    sw.WriteLine("beat=" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}/{1}", currentNumerator, currentDenominator));
                }
                using (var sr = new StringReader(measures[measure]))
                {
                    string divisionLine;
                    while ((divisionLine = sr.ReadLine()) != null)
                    {
                        if (divisionLine.StartsWith("beat="))
                        {
                            currentNumerator = double.Parse(divisionLine.Split(new[] { '=' }).Last().Split(new[] { '/' })[0], System.Globalization.CultureInfo.InvariantCulture);
                            currentDenominator = double.Parse(divisionLine.Split(new[] { '=' }).Last().Split(new[] { '/' })[1], System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else if (divisionLine.StartsWith("t="))
                        {
                            currentTempo = double.Parse(divisionLine.Split(new[] { '=', '-' }).Last(), System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else if (divisionLine.StartsWith("o="))
                        {
                            // The offset is divided by the speed factor because the audio is
                            // faster, so "o=1000" at 1.5× becomes 667 after rounding.
                            var off = int.Parse(divisionLine.Split(new[] { '=' }).Last()) / chartSpeed;
                            sw.WriteLine("o=" + ((int)Math.Round(off)).ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }


                        // Lines are copied only from the first practice measure onward, with tempo
                        // lines rescaled.
                        if (measure >= StartMeasure + 1)
                        {
                            if (divisionLine.StartsWith("t="))
                            {
                                double tmpTempo = double.Parse(divisionLine.Split(new[] { '=', '-' }).Last(), System.Globalization.CultureInfo.InvariantCulture);
                                sw.WriteLine("t=" + (tmpTempo * chartSpeed).ToString(System.Globalization.CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                sw.WriteLine(divisionLine);
                            }
                        }
                    }
                }
            }
            sw.WriteLine("--");
            // The text after the last separator is copied only when it starts with "#def" and the
            // range reaches the final measure.
            if ((EndMeasure >= m_MaxMeasures) && measures.Last().StartsWith("#def"))
            {
                sw.WriteLine(measures.Last());
            }
            sw.Flush();
            sw.Close();

            try
            {
                // Failures are ignored, for example when no jacket line exists or the file is
                // already in the output folder.
                File.Copy(jacketFile, Path.Combine(outFolder, Path.GetFileName(jacketFile)));
            }
            catch
            {
                //何もしない
            }
        }

        //保存ディレクトリ
        private void SetOutFolder(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.ShowDialog();
            OutFolder = dialog.SelectedPath;
            outputFolderTextbox.Text = OutFolder;
        }

        /// <summary>
        /// Quotes one argument so that the Windows command-line parser reads it back unchanged.
        /// Backslashes are kept as they are unless they come before a quote or the closing quote.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes before a literal quote are doubled and one more is added to escape
                // the quote, so a\" becomes a\\\".
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped; C:\dir\
            // becomes "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        //デバッグ用
        public void Logger(string message)
        {
            // Appends one line with a UTC timestamp to "log.txt" in the working directory;
            // ExportChart calls it after each ffmpeg run.
            var sw = new StreamWriter("log.txt", true);
            sw.WriteLine(string.Format("[{0}] {1}", DateTime.UtcNow, message));
            sw.Close();
        }
    }

}
