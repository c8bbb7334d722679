<?php
// Stand-in for the maker's spell-check server, run by PHP's built-in server (php -S) as
// LocalServer starts it. It answers the actions info, check, morph and syntax from the text sent,
// with offsets in UTF-16 code units. Spelling hands on to Debian's Uzbek Hunspell dictionary
// (hunspell-uz, Cyrillic) through PHP's enchant extension; morph and syntax use plain rules.

const MAX_TEXT = 20000;
const SIGNS = "'’‘`ʻʼ";
const CYR_LOW = 'абвгдеёжзийклмнопрстуфхцчшщъыьэюяўқғҳ';
const CYR_UP = 'АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯЎҚҒҲ';
const L2C = ['a' => 'а', 'b' => 'б', 'c' => 'с', 'd' => 'д', 'e' => 'е', 'f' => 'ф', 'g' => 'г', 'h' => 'ҳ',
    'i' => 'и', 'j' => 'ж', 'k' => 'к', 'l' => 'л', 'm' => 'м', 'n' => 'н', 'o' => 'о', 'p' => 'п', 'q' => 'қ',
    'r' => 'р', 's' => 'с', 't' => 'т', 'u' => 'у', 'v' => 'в', 'w' => 'в', 'x' => 'х', 'y' => 'й', 'z' => 'з',
    'sh' => 'ш', 'ch' => 'ч', 'yo' => 'ё', 'yu' => 'ю', 'ya' => 'я', 'ye' => 'е', 'oʻ' => 'ў', 'gʻ' => 'ғ',
    'ʼ' => 'ъ', 'ó' => 'ў', 'ǵ' => 'ғ', 'ş' => 'ш', 'ç' => 'ч'];
const C2L = ['а' => 'a', 'б' => 'b', 'в' => 'v', 'г' => 'g', 'д' => 'd', 'е' => 'e', 'ё' => 'yo', 'ж' => 'j',
    'з' => 'z', 'и' => 'i', 'й' => 'y', 'к' => 'k', 'л' => 'l', 'м' => 'm', 'н' => 'n', 'о' => 'o', 'п' => 'p',
    'р' => 'r', 'с' => 's', 'т' => 't', 'у' => 'u', 'ф' => 'f', 'х' => 'x', 'ц' => 'ts', 'ч' => 'ch', 'ш' => 'sh',
    'щ' => 'sh', 'ъ' => 'ʼ', 'ы' => 'i', 'ь' => '', 'э' => 'e', 'ю' => 'yu', 'я' => 'ya', 'ў' => 'oʻ', 'қ' => 'q',
    'ғ' => 'gʻ', 'ҳ' => 'h'];
const NOUN_SUFFIXES = ['lar', 'im', 'ing', 'i', 'si', 'imiz', 'ingiz', 'miz', 'ngiz', 'ning', 'ni', 'ga', 'ka',
    'qa', 'da', 'ta', 'dan', 'tan', 'gacha', 'dagi', 'dek', 'cha', 'lik', 'li', 'siz', 'chi', 'mi', 'gi', 'ki'];
const VERB_SUFFIXES = ['di', 'dim', 'ding', 'dik', 'dingiz', 'gan', 'kan', 'qan', 'moq', 'yap', 'ar', 'ir', 'adi',
    'ydi', 'aman', 'man', 'san', 'miz', 'siz', 'lar', 'sa', 'ib', 'may', 'ma', 'la', 'gin', 'sin', 'mi', 'ti'];
const CASE_ENDINGS = ['gacha' => 'hol', 'ning' => 'aniqlovchi', 'dan' => 'toldiruvchi', 'ni' => 'toldiruvchi',
    'ga' => 'toldiruvchi', 'ka' => 'toldiruvchi', 'qa' => 'toldiruvchi', 'da' => 'hol'];
const MEMBERS = ['ega' => 'Ega', 'kesim' => 'Kesim', 'toldiruvchi' => 'Toʻldiruvchi', 'aniqlovchi' => 'Aniqlovchi',
    'hol' => 'Hol'];

function reply($data, $status = 200) {
    http_response_code($status);
    header('Content-Type: application/json; charset=utf-8');
    echo json_encode($data, JSON_UNESCAPED_UNICODE);
    exit;
}

function fail($message, $status) { reply(['error' => $message], $status); }

function chars($s) { return preg_split('//u', $s, -1, PREG_SPLIT_NO_EMPTY); }

function low($s) {
    static $map = null;
    $map = $map ?? array_combine(chars(CYR_UP . 'ÓǴŞÇ'), chars(CYR_LOW . 'óǵşç'));
    return strtr(strtolower($s), $map);
}

function up($s) {
    static $map = null;
    $map = $map ?? array_combine(chars(CYR_LOW . 'óǵşç'), chars(CYR_UP . 'ÓǴŞÇ'));
    return strtr(strtoupper($s), $map);
}

// Code points: every byte that is not a UTF-8 continuation byte starts one.
function code_points($s) { return strlen(preg_replace('/[\x80-\xBF]/', '', $s)); }

// UTF-16 code units of a UTF-8 string: a four-byte sequence is a surrogate pair.
function u16($s) { return code_points($s) + preg_match_all('/[\xF0-\xF7]/', $s); }

function is_vowel($c) { return strpos('aeiouаеёиоуэюяў', low($c)) !== false && $c !== ''; }

function script_of($w) {
    if (preg_match('/\p{Cyrillic}/u', $w)) return 'cyrillic';
    return preg_match('/[óÓǵǴşŞçÇ]/u', $w) ? 'new' : 'latin';
}

// The apostrophe signs of a Latin word as $apos asks: auto puts ʻ after o and g, ʼ elsewhere.
function fix_signs($w, $apos) {
    $out = '';
    $prev = '';
    foreach (chars($w) as $c) {
        if ($prev !== '' && strpos(SIGNS, $c) !== false)
            $c = $apos !== 'auto' && $apos !== '' ? $apos : (in_array(low($prev), ['o', 'g'], true) ? 'ʻ' : 'ʼ');
        $out .= $c;
        $prev = $c;
    }
    return $out;
}

// Takes the longest key of $map at each place; a piece keeps the case of its first letter.
function map_letters($w, $map, $start) {
    $c = chars($w);
    $out = '';
    for ($i = 0; $i < count($c); ) {
        $two = $i + 1 < count($c) ? low($c[$i] . $c[$i + 1]) : '';
        $one = low($c[$i]);
        $key = isset($map[$two]) ? $two : (isset($map[$one]) ? $one : null);
        $to = $key === null ? $c[$i] : $map[$key];
        if ($start !== null) $to = $start($to, $one, $i === 0 || is_vowel($c[$i - 1]) || $c[$i - 1] === 'ъ');
        if ($key !== null && $c[$i] !== $one) $to = up(mb_first($to)) . substr($to, strlen(mb_first($to)));
        $out .= $to;
        $i += $key === null ? 1 : count(chars($key));
    }
    return $out;
}

function mb_first($s) { $c = chars($s); return $c ? $c[0] : ''; }

function lat2cyr($w) {
    $w = fix_signs(str_replace(['ó', 'Ó', 'ǵ', 'Ǵ'], ['oʻ', 'Oʻ', 'gʻ', 'Gʻ'], $w), 'auto');
    // e at the start of a word or after a vowel is э.
    return map_letters($w, L2C, function ($to, $from, $initial) { return $from === 'e' && $initial ? 'э' : $to; });
}

function cyr2lat($w, $apos) {
    $lat = map_letters($w, C2L, function ($to, $from, $initial) { return $from === 'е' && $initial ? 'ye' : $to; });
    return fix_signs($lat, $apos);
}

function lat2new($w) {
    $w = fix_signs($w, 'auto');
    return str_replace(['oʻ', 'Oʻ', 'gʻ', 'Gʻ', 'sh', 'Sh', 'SH', 'ch', 'Ch', 'CH'],
        ['ó', 'Ó', 'ǵ', 'Ǵ', 'ş', 'Ş', 'Ş', 'ç', 'Ç', 'Ç'], $w);
}

function new2lat($w, $apos) {
    return fix_signs(str_replace(['ó', 'Ó', 'ǵ', 'Ǵ', 'ş', 'Ş', 'ç', 'Ç'],
        ['oʻ', 'Oʻ', 'gʻ', 'Gʻ', 'sh', 'Sh', 'ch', 'Ch'], $w), $apos);
}

function to_script($w, $target, $apos) {
    $from = script_of($w);
    if ($from === $target) return $w;
    $lat = $from === 'cyrillic' ? cyr2lat($w, $apos) : ($from === 'new' ? new2lat($w, $apos) : $w);
    if ($target === 'cyrillic') return lat2cyr($lat);
    return $target === 'new' ? lat2new($lat) : $lat;
}

function dictionary() {
    static $dict = null;
    if ($dict === null) {
        $broker = enchant_broker_init();
        if (!$broker || !enchant_broker_dict_exists($broker, 'uz_UZ'))
            fail('Oʻzbek lugʻati topilmadi (hunspell-uz)', 500);
        $dict = enchant_broker_request_dict($broker, 'uz_UZ');
    }
    return $dict;
}

function known($w) { return enchant_dict_check(dictionary(), script_of($w) === 'cyrillic' ? $w : lat2cyr($w)); }

// Words with byte offsets, in text order.
function words($text) {
    preg_match_all("/\\p{L}+(?:['’‘`]\\p{L}+)*/u", $text, $m, PREG_OFFSET_CAPTURE);
    return $m[0];
}

// Turns byte offsets into UTF-16 offsets, walking forward from the last one asked.
class Offsets {
    private $text, $byte = 0, $unit = 0;
    function __construct($text) { $this->text = $text; }
    function at($byte) {
        if ($byte < $this->byte) { $this->byte = 0; $this->unit = 0; }
        $this->unit += u16(substr($this->text, $this->byte, $byte - $this->byte));
        $this->byte = $byte;
        return $this->unit;
    }
}

function item($off, $n, $cat, $rule, $text, $byte, $message, $hint, $sure, $repl = [], $sev = 'warning') {
    return ['id' => $cat[0] . $n, 'cat' => $cat, 'rule' => $rule, 'text' => $text, 'message' => $message,
        'hint' => $hint, 'sev' => $sev, 'start' => $off->at($byte), 'end' => $off->at($byte + strlen($text)),
        'sure' => $sure, 'replacements' => $repl];
}

function check($text, $apos, $quotes, $script) {
    $off = new Offsets($text);
    $found = [];
    if ($quotes && preg_match_all('/"([^"\n]*)"/u', $text, $m, PREG_OFFSET_CAPTURE))
        foreach ($m[0] as $k => $q)
            $found[] = [$q[1], 'quotes', 'quotes', $q[0], 'Qoʻshtirnoq «…» boʻlishi kerak',
                'Oʻzbek matnida «…» qoʻshtirnoqlari ishlatiladi', true, ['«' . $m[1][$k][0] . '»']];
    $words = words($text);
    foreach ($words as [$w, $at]) {
        $from = script_of($w);
        if ($from !== 'cyrillic' && ($fixed = fix_signs($w, $apos)) !== $w)
            $found[] = [$at, 'apostrophe', 'apostrophe', $w, 'Tutuq belgisi notoʻgʻri',
                $apos === 'auto' ? 'oʻ va gʻ da ʻ, tutuqda ʼ yoziladi' : 'Tanlangan belgi: ' . $apos, true, [$fixed]];
        if (in_array($script, ['latin', 'cyrillic', 'new'], true) && ($to = to_script($w, $script, $apos)) !== $w)
            $found[] = [$at, 'script', 'script', $w, 'Boshqa yozuvdagi soʻz', 'Matn yozuvi: ' .
                ['latin' => 'lotin', 'cyrillic' => 'kirill', 'new' => 'yangi lotin'][$script], true, [$to]];
        if (!known($w)) {
            $back = [];
            foreach (enchant_dict_suggest(dictionary(), $from === 'cyrillic' ? $w : lat2cyr($w)) as $s) {
                $s = $from === 'cyrillic' ? $s : ($from === 'new' ? lat2new(cyr2lat($s, 'auto')) : cyr2lat($s, $apos));
                if ($s !== $w && !in_array($s, $back, true) && count($back) < 5) $back[] = $s;
            }
            $found[] = [$at, 'spelling', 'spelling', $w, 'Lugʻatda yoʻq soʻz',
                $back ? 'Tavsiyalardan birini tanlang' : 'Tavsiya topilmadi', false, $back, 'error'];
        }
    }
    usort($found, function ($a, $b) { return $a[0] <=> $b[0]; });
    $issues = [];
    foreach ($found as $n => $f)
        $issues[] = item($off, $n + 1, $f[1], $f[2], $f[3], $f[0], $f[4], $f[5], $f[6], $f[7], $f[8] ?? 'warning');
    return ['issues' => $issues, 'words' => count($words)];
}

// Suffixes peeled off the end of $w, from one list: the shortest stem that is a dictionary word.
function split_word($w) {
    $lw = low($w);
    $cyr = script_of($w) === 'cyrillic';
    $best = null;
    foreach ([NOUN_SUFFIXES, VERB_SUFFIXES] as $list) {
        $list = array_map(function ($s) use ($cyr) { return $cyr ? lat2cyr('-' . $s) : $s; }, $list);
        $list = array_map(function ($s) { return ltrim($s, '-'); }, $list);
        // chains[length in bytes] = suffixes after the stem of that length, fewest first
        $chains = [strlen($lw) => []];
        for ($len = strlen($lw); $len > 0; $len--) {
            if (!isset($chains[$len])) continue;
            $stem = substr($lw, 0, $len);
            foreach ($list as $s) {
                $rest = $len - strlen($s);
                if ($rest <= 0 || substr($stem, $rest) !== $s || code_points(substr($lw, 0, $rest)) < 2) continue;
                $chain = array_merge([$s], $chains[$len]);
                if (!isset($chains[$rest]) || count($chains[$rest]) > count($chain)) $chains[$rest] = $chain;
            }
        }
        ksort($chains);
        foreach ($chains as $len => $chain)
            if (known(substr($w, 0, $len))) {
                if ($best === null || $len < $best[0]) $best = [$len, $chain];
                break;
            }
    }
    $best = $best ?? [strlen($w), []];
    $parts = [substr($w, 0, $best[0])];
    $at = $best[0];
    foreach ($best[1] as $s) { $parts[] = substr($w, $at, strlen($s)); $at += strlen($s); }
    return $parts;
}

function morph($text) {
    $off = new Offsets($text);
    $issues = [];
    foreach (words($text) as [$w, $at]) {
        $parts = split_word($w);
        $hint = implode(' + ', $parts);
        foreach ($parts as $k => $p) {
            $cat = $k === 0 ? 'root' : 'suffix';
            $issues[] = item($off, count($issues) + 1, $cat, $cat, $p, $at, $k === 0 ? 'Oʻzak' : 'Qoʻshimcha', $hint, false);
            $at += strlen($p);
        }
    }
    return ['issues' => $issues];
}

function case_member($w) {
    $lw = low($w);
    $cyr = script_of($w) === 'cyrillic';
    foreach (CASE_ENDINGS as $end => $member) {
        if ($cyr) $end = ltrim(lat2cyr('-' . $end), '-');
        $rest = strlen($lw) - strlen($end);
        if ($rest > 0 && substr($lw, $rest) === $end && code_points(substr($lw, 0, $rest)) >= 2) return $member;
    }
    return null;
}

// Subject-object-verb: the last word is the kesim, case endings name the rest, the first bare word
// is the ega; a bare word before another non-final word qualifies it, one before the kesim is a hol.
function syntax($text) {
    $off = new Offsets($text);
    $sentences = [[]];
    $last = 0;
    foreach (words($text) as $word) {
        if ($sentences[count($sentences) - 1] && preg_match('/[.!?…]/u', substr($text, $last, $word[1] - $last)))
            $sentences[] = [];
        $sentences[count($sentences) - 1][] = $word;
        $last = $word[1] + strlen($word[0]);
    }
    $issues = [];
    foreach ($sentences as $words) {
        $cats = [];
        $ega = false;
        foreach ($words as $k => [$w]) {
            if ($k === count($words) - 1) $cat = 'kesim';
            elseif (($cat = case_member($w)) === null) {
                if (!$ega) { $cat = 'ega'; $ega = true; }
                else $cat = $k + 2 < count($words) ? 'aniqlovchi' : 'hol';
            }
            $cats[] = $cat;
        }
        $hint = implode(' + ', array_map(function ($c) { return MEMBERS[$c]; }, $cats));
        foreach ($words as $k => [$w, $at])
            $issues[] = item($off, count($issues) + 1, $cats[$k], $cats[$k], $w, $at, MEMBERS[$cats[$k]], $hint, false);
    }
    return ['issues' => $issues];
}

$action = $_GET['action'] ?? '';
if ($action === 'info') reply(['max_text' => MAX_TEXT]);
if (!in_array($action, ['check', 'morph', 'syntax'], true)) fail('Nomaʼlum amal: ' . $action, 400);
$body = json_decode(file_get_contents('php://input'));
if (!($body instanceof stdClass)) fail('Soʻrov tanasi JSON obyekt boʻlishi kerak', 400);
$text = $body->text ?? null;
if (!is_string($text)) fail('«text» matn boʻlishi kerak', 400);
if (($n = code_points($text)) > MAX_TEXT) fail('Matn juda uzun: ' . $n . ' belgi, koʻpi bilan ' . MAX_TEXT, 413);
if ($action === 'morph') reply(morph($text));
if ($action === 'syntax') reply(syntax($text));
$apos = is_string($body->apos ?? null) ? $body->apos : 'auto';
reply(check($text, $apos, ($body->quotes ?? false) === true, $body->script ?? 'off'));
